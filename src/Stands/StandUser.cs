using System;
using JJBAMod.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace JJBAMod.Modules.Stands
{
    /// <summary>
    /// Stand gauge, manifestation and the Stand's own body live on the user's body so every state can reach
    /// them without statics.
    /// </summary>
    public class StandUser : MonoBehaviour
    {
        public string standKey;
        private float gauge;
        private float hitRegenDelay;
        private float spendSlowTimer;
        private bool breakActive;
        private float manifestTimer;
        private float sealTimer;
        private Transform standRoot;
        private GameObject standInstance;
        private Animator standAnimator;
        private Vector3 actionOffset;
        private float actionTimer;
        private float actionTravelSpeed;
        private HurtBox actionTarget;
        private bool actionFollowsAim;
        private float actionFollowReach;
        private Color? standColor;
        private StandArmBarrage barrage;
        private string pendingAnimation;
        private int pendingFrames;
        private float regenHoldTimer;
        private bool pinned;
        private Vector3 pinFeet;
        private bool showing;
        private const float fadeInTime = 0.2f;
        private const float fadeOutTime = 0.3f;
        private MaterialPropertyBlock fadeBlock;
        private GameObject modelPrefab;
        private Vector3 lastStandPosition;
        private Vector3 standVelocity;
        private string movementState;
        private static readonly string[] movementStates = { "Idle", "MoveF", "MoveB", "MoveL", "MoveR", "MoveFast" };
        public StandDefinition definition { get; private set; }
        public CharacterBody body { get; private set; }
        public HitBoxGroup hitBoxGroup { get; private set; }
        /// <summary>Replaces hitBoxGroup while the Stand is dashing, so a moving Stand hits where it flies instead of where it stands.</summary>
        public HitBoxGroup rushHitBoxGroup { get; private set; }
        /// <summary>The Stand body's GameObject, for effects that follow or position by it.</summary>
        public GameObject StandObject => standRoot ? standRoot.gameObject : gameObject;
        /// <summary>The Stand's current actual world position.</summary>
        public Vector3 StandPosition => standRoot ? standRoot.position : body ? body.corePosition : transform.position;
        /// <summary>Where the next strike should be checked from; while acting, the Stand's destination.</summary>
        public Vector3 ActionPoint => IsActing ? ActionDestination() : StandPosition;
        public bool IsActing => actionTimer > 0f;
        /// <summary>The direction the current action is being performed in, horizontal, normalized.</summary>
        public Vector3 ActionDirection
        {
            get
            {
                var direction = actionDirection;
                direction.y = 0f;
                return direction.sqrMagnitude > 0.0001f ? direction.normalized : UserForward();
            }
        }
        private int syncedGauge = -1;
        private float standChestHeight = 1f;
        private float chestHeightPerScale = 1f;
        private float currentModelScale = 1f;
        private Vector3 actionDirection = Vector3.forward;
        private Quaternion pinRotation = Quaternion.identity;
        private float pinScale = -1f;
        private float fade = 1f;
        private float fadeApplied = -1f;
        /// <summary>While following, the Stand plays its idle animation instead of directional movement.</summary>
        public bool FloatWhileFollowing { get; set; } = true;
        /// <summary>While following, the Stand plays its fast move when the body is sprinting.</summary>
        public bool DashWhileSprinting { get; set; } = true;
        public float maxGauge => definition.maxGauge;
        public float Gauge => NetworkServer.active ? gauge : body.GetBuffCount(Stands.gaugeBuff);
        public float GaugeFraction => maxGauge > 0f ? Mathf.Clamp01(Gauge / maxGauge) : 0f;
        public Color StandColor { get => standColor ?? definition.color; set => standColor = value; }
        public bool IsBroken => body && body.HasBuff(Stands.standBreakBuff);
        public bool IsManifested => manifestTimer > 0f && !IsBroken && !IsSealed;
        public bool IsSealed => sealTimer > 0f;
        public float SealRemaining => sealTimer;
        public string SealLabelToken { get; private set; }

        public static StandUser Of(GameObject bodyObject) => bodyObject ? bodyObject.GetComponent<StandUser>() : null;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            definition = Stands.Get(standKey) ?? new StandDefinition();
            gauge = maxGauge;
        }

        private void Start()
        {
            if (NetworkServer.active)
            {
                SyncGauge();
            }

            CreateStandBody();
        }

        private void OnDestroy()
        {
            ClearAfterimages();
            if (standRoot)
            {
                Destroy(standRoot.gameObject);
            }
        }

        public bool CanUseStand(float cost) => !IsBroken && !IsSealed && Gauge > 0f && Gauge >= cost;

        /// <summary>Seized for a while — the Stand can neither be used nor manifested until it wears off.</summary>
        public void Seal(float duration, string labelToken)
        {
            sealTimer = duration;
            SealLabelToken = labelToken;
            manifestTimer = 0f;
            EndAction();
        }

        /// <summary>Lets the Stand back out, cutting any seal short.</summary>
        public void Unseal() => sealTimer = 0f;

        /// <summary>Manifests the Stand and, on the server, pays the cost.</summary>
        public void UseStand(float cost)
        {
            Manifest();
            if (NetworkServer.active && cost > 0f)
            {
                Spend(cost);
            }
        }

        public void Manifest(float duration = -1f)
        {
            manifestTimer = Mathf.Max(manifestTimer, duration > 0f ? duration : definition.manifestDuration);
        }

        /// <summary>Starts a short act: the Stand flies to the location it would be in after travelling in that direction, and holds it until the act ends.</summary>
        public void BeginAction(Vector3 direction, float reach, float duration)
        {
            if (direction.sqrMagnitude < 0.0001f)
            {
                direction = ActionDirection;
            }

            direction.Normalize();
            actionOffset = Vector3.ClampMagnitude(direction * reach, definition.standLeash);
            actionDirection = direction;
            actionTimer = Mathf.Max(actionTimer, duration);
            actionTarget = null;
            actionFollowsAim = false;
            actionTravelSpeed = definition.standTravelSpeed;
            Manifest(Mathf.Max(duration, definition.manifestDuration));
        }

        /// <summary>Flies the Stand at the target and holds it against it for the act.</summary>
        public void BeginTargetedAction(HurtBox target, float duration, float arriveTime)
        {
            if (!target)
            {
                return;
            }

            BeginAction(CenterOfMass(target) - UserPosition(), 0f, duration);
            actionTarget = target;
            var distance = Vector3.Distance(StandPosition, ActionDestination());
            actionTravelSpeed = Mathf.Max(definition.standDashSpeed, distance / Mathf.Max(arriveTime, 0.03f));
        }

        /// <summary>Advances the held location again, so repeated strikes accompany a continuing attack forwards.</summary>
        public void PushAction(float distance)
        {
            actionOffset = Vector3.ClampMagnitude(actionOffset + actionDirection * distance, definition.standLeash);
        }

        public void EndAction()
        {
            actionTimer = 0f;
            actionTarget = null;
            actionFollowsAim = false;
        }

        /// <summary>While the act has no target, keeps the held location along wherever the user is aiming.</summary>
        public void FollowAimWhenUntargeted(float reach)
        {
            actionFollowsAim = true;
            actionFollowReach = reach;
        }

        /// <summary>Stops following the user's aim.</summary>
        public void StopFollowingAim() => actionFollowsAim = false;

        public bool ActionArrived(float tolerance)
        {
            return standRoot ? (standRoot.position - ActionDestination()).sqrMagnitude <= tolerance * tolerance : true;
        }

        /// <summary>True when the Stand model is currently on (or fading toward) the named animation state. A pending request counts too, so a barrage asking again before the model managed to switch is not started twice.</summary>
        public bool IsInStandAnimation(string stateName)
        {
            if (pendingAnimation == stateName)
            {
                return true;
            }
            if (!standAnimator || !standInstance || !standInstance.activeInHierarchy)
            {
                return false;
            }
            return standAnimator.GetCurrentAnimatorStateInfo(0).IsName(stateName) || (standAnimator.IsInTransition(0) && standAnimator.GetNextAnimatorStateInfo(0).IsName(stateName));
        }

        /// <summary>Whether the Stand model has the named animation state at all. Models are built by hand per Stand, so not every Stand has every animation, and asking to play one that is not there must never take the Stand out of its pose.</summary>
        public bool HasStandAnimation(string stateName)
        {
            return standAnimator && standAnimator.HasState(0, Animator.StringToHash(stateName));
        }

        /// <summary>Points the held location along whatever the user is aiming at.</summary>
        private void FollowAim()
        {
            var aim = body && body.inputBank ? body.inputBank.aimDirection : UserForward();
            var flat = aim;
            flat.y = 0f;
            flat = flat.sqrMagnitude > 0.0001f ? flat.normalized : UserForward();
            var height = Mathf.Clamp(aim.y * actionFollowReach, -1f, 2.5f);
            actionOffset = Vector3.ClampMagnitude(flat * actionFollowReach + Vector3.up * height, definition.standLeash);
            actionDirection = aim;
        }

        public void PlayStandAnimation(string stateName, float crossfade = 0.05f)
        {
            if (!standAnimator || !standAnimator.HasState(0, Animator.StringToHash(stateName)))
            {
                return;
            }
            pendingAnimation = stateName;
            pendingFrames = 0;
            // Only switch now when the model is already live — otherwise a deactivated model would
            // restart on whatever state it was left in and flash an old pose before this one.
            if (standInstance && standInstance.activeInHierarchy)
            {
                standAnimator.CrossFadeInFixedTime(stateName, crossfade, 0);
            }
        }

        /// <summary>Starts the Stand's arm barrage effect for the given duration, in the Stand's color.</summary>
        public void ShowAfterimages(string stateName, float duration, int count = 4, string alternateA = null, string alternateB = null)
        {
            ClearAfterimages();
            if (!standInstance)
            {
                return;
            }
            barrage = standInstance.GetComponent<StandArmBarrage>() ?? standInstance.AddComponent<StandArmBarrage>();
            barrage.Begin(duration, StandColor, alternateA, alternateB);
        }

        public void ClearAfterimages()
        {
            if (barrage)
            {
                barrage.Stop();
            }
        }

        /// <summary>The model's animator reverts to its default state whenever the model is switched off, so the requested animation is kept and reapplied once the model is actually playing again — otherwise an Appear requested while the Stand was still switched off would be lost and the model would pop in on its default pose.</summary>
        private void KeepPendingAnimation()
        {
            if (pendingAnimation == null || !standAnimator || !standInstance || !standInstance.activeInHierarchy)
            {
                return;
            }
            bool playing = standAnimator.GetCurrentAnimatorStateInfo(0).IsName(pendingAnimation)
                || (standAnimator.IsInTransition(0) && standAnimator.GetNextAnimatorStateInfo(0).IsName(pendingAnimation));
            // Wait until the model has actually been on that state for two frame checks before
            // treating it as applied.

            if (playing)
            {
                if (++pendingFrames >= 2)
                {
                    pendingAnimation = null;
                }
            }
            else
            {
                standAnimator.Play(pendingAnimation, 0, 0f);
            }
        }

        private static Vector3 CenterOfMass(HurtBox target)
        {
            var body = target.healthComponent ? target.healthComponent.body : null;
            var box = body && body.mainHurtBox ? body.mainHurtBox : target;
            return box.collider ? box.collider.bounds.center : box.transform.position;
        }

        private bool HasLiveTarget => actionTarget && actionTarget.healthComponent && actionTarget.healthComponent.alive;

        /// <summary>Server-authoritative. No-op while broken.</summary>
        public void Spend(float amount)
        {
            if (!NetworkServer.active || breakActive)
            {
                return;
            }
            gauge -= amount;
            spendSlowTimer = definition.regenSlowAfterSpend;
            if (gauge <= 0f)
            {
                Break();
            }
            SyncGauge();
        }

        /// <summary>
        /// Spends everything that is left and returns how much of the Stand was spent, 0 to 1.
        /// Server-authoritative, like <see cref="Spend"/>; 0 while broken or not on the server.
        /// </summary>
        public float DrainAll()
        {
            if (!NetworkServer.active || breakActive)
            {
                return 0f;
            }
            var spent = Mathf.Clamp01(gauge / maxGauge);
            gauge = 0f;
            spendSlowTimer = definition.regenSlowAfterSpend;
            SyncGauge();
            return spent;
        }

        /// <summary>Prevents regeneration for a while without touching the gauge.</summary>
        public void HoldRegen(float seconds)
        {
            regenHoldTimer = Mathf.Max(regenHoldTimer, seconds);
        }

        public void Restore(float amount)
        {
            if (!NetworkServer.active || breakActive)
            {
                return;
            }
            gauge = Mathf.Min(maxGauge, gauge + amount);
            SyncGauge();
        }

        /// <summary>
        /// Server-authoritative physical shielding. Returns the damage that should actually
        /// reach health. The Stand unmanifests in the same hit that empties it into a break.
        /// </summary>
        public float AbsorbDamage(float damage)
        {
            if (!NetworkServer.active || breakActive || !IsManifested || damage <= 0f)
            {
                return damage;
            }
            var health = body.healthComponent;
            var hpMax = health ? health.fullCombinedHealth : 0f;
            if (hpMax <= 0f)
            {
                return damage;
            }
            var covered = damage * definition.absorbFraction;
            var armor = body.armor;
            var mitigation = armor >= 0f ? 1f - armor / (armor + 100f) : 2f - 100f / (100f - armor);
            gauge -= covered * mitigation / hpMax * maxGauge * definition.fragility;
            hitRegenDelay = definition.regenDelayAfterHit;
            if (gauge <= 0f)
            {
                Break();
            }
            SyncGauge();
            return damage - covered;
        }

        private void Break()
        {
            gauge = 0f;
            breakActive = true;
            manifestTimer = 0f;
            EndAction();
            body.AddTimedBuff(Stands.standBreakBuff, definition.breakDuration);
            EffectManager.SimpleSoundEffect(Stands.standBreakSound.index, body.corePosition, true);
        }

        private void EndBreak()
        {
            breakActive = false;
            hitRegenDelay = 0f;
            EffectManager.SimpleSoundEffect(Stands.standRecoverSound.index, body.corePosition, true);
        }

        private void ServerFixedUpdate(float deltaTime)
        {
            if (breakActive)
            {
                if (!body.HasBuff(Stands.standBreakBuff))
                {
                    EndBreak();
                }
                else
                {
                    gauge += maxGauge * definition.breakRecoverFraction / definition.breakDuration * deltaTime;
                }
            }
            else if (hitRegenDelay > 0f)
            {
                hitRegenDelay -= deltaTime;
            }
            else if (!(regenHoldTimer > 0f))
            {
                var rate = IsManifested ? definition.manifestedRegenPerSecond : definition.regenPerSecond;
                if (spendSlowTimer > 0f)
                {
                    rate *= definition.spendRegenMultiplier;
                }
                gauge += rate * deltaTime;
            }
            if (spendSlowTimer > 0f)
            {
                spendSlowTimer -= deltaTime;
            }
            if (regenHoldTimer > 0f)
            {
                regenHoldTimer -= deltaTime;
            }
            gauge = Mathf.Clamp(gauge, 0f, maxGauge);
            SyncGauge();
        }

        private void SyncGauge()
        {
            var value = Mathf.CeilToInt(gauge);
            if (value != syncedGauge && body)
            {
                syncedGauge = value;
                body.SetBuffCount(Stands.gaugeBuff.buffIndex, value);
            }
        }

        private void FixedUpdate()
        {
            var deltaTime = Time.fixedDeltaTime;
            if (manifestTimer > 0f)
            {
                manifestTimer -= deltaTime;
            }
            if (sealTimer > 0f)
            {
                sealTimer -= deltaTime;
            }
            if (actionTimer > 0f)
            {
                if (actionTarget && !HasLiveTarget)
                {
                    // Keeps the place it is standing as the ready spot instead of streaking back to the default one.
                    actionOffset = Vector3.ClampMagnitude(StandPosition - ActionAnchor(), definition.standLockLeash);
                    actionTarget = null;
                    if (actionFollowsAim)
                    {
                        actionTravelSpeed = definition.standDashSpeed;
                    }
                }
                if (actionFollowsAim && !actionTarget)
                {
                    FollowAim();
                }
                actionTimer -= deltaTime;
                if (actionTimer <= 0f)
                {
                    actionTarget = null;
                    actionFollowsAim = false;
                }
            }
            if (IsBroken && actionTimer > 0f)
            {
                EndAction();
            }
            MoveStand(deltaTime);
            if (NetworkServer.active && body)
            {
                ServerFixedUpdate(deltaTime);
            }
        }

        private void CreateStandBody()
        {
            var hitboxObject = new GameObject("StandHitbox").transform;
            standRoot = new GameObject(name + "Stand").transform;
            standRoot.gameObject.AddComponent<AkGameObj>();
            hitboxObject.SetParent(standRoot, false);
            hitboxObject.localPosition = definition.hitboxCenter;
            hitboxObject.localScale = definition.hitboxSize;
            hitboxObject.gameObject.layer = LayerIndex.projectile.intVal;
            hitBoxGroup = standRoot.gameObject.AddComponent<HitBoxGroup>();
            hitBoxGroup.groupName = "StandGroup";
            hitBoxGroup.hitBoxes = new[] { hitboxObject.gameObject.AddComponent<HitBox>() };

            // The rush hitbox is larger than the standing one so a moving Stand registers where it flies,
            // and its near edge stays back at the same plane as the standing hitbox.
            var rushObject = new GameObject("StandRushHitbox").transform;
            rushObject.SetParent(standRoot, false);
            var rushScale = Vector3.Scale(definition.hitboxSize, new Vector3(1.3f, 1.25f, 1.35f));
            var rushBack = definition.hitboxCenter.z - definition.hitboxSize.z * 0.5f;
            rushObject.localPosition = new Vector3(definition.hitboxCenter.x, definition.hitboxCenter.y, rushBack + rushScale.z * 0.5f);
            rushObject.localScale = rushScale;
            rushObject.gameObject.layer = LayerIndex.projectile.intVal;
            rushHitBoxGroup = standRoot.gameObject.AddComponent<HitBoxGroup>();
            rushHitBoxGroup.groupName = "StandRushGroup";
            rushHitBoxGroup.hitBoxes = new[] { rushObject.gameObject.AddComponent<HitBox>() };

            if (!modelPrefab)
            {
                modelPrefab = definition.standModelPrefab;
            }
            CreateStandInstance(false);
            standRoot.position = RestPosition();
            standRoot.rotation = Quaternion.LookRotation(UserForward());
        }

        private void ApplyModelScale()
        {
            standChestHeight = chestHeightPerScale * currentModelScale;
            standInstance.transform.localScale = Vector3.one * currentModelScale;
            standInstance.transform.localPosition = new Vector3(0f, -standChestHeight, 0f) + definition.modelOffset;
        }

        private float MeasureChestHeight(GameObject model)
        {
            var renderers = model.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0)
            {
                return definition.chestHeightFraction * 1.8f * definition.modelScale;
            }

            var bounds = renderers[0].bounds;
            foreach (var renderer in renderers)
            {
                bounds.Encapsulate(renderer.bounds);
            }
            return Mathf.Max(bounds.max.y - model.transform.position.y, 0.5f) * definition.chestHeightFraction;
        }

        private Vector3 UserForward()
        {
            var forward = body && body.characterDirection ? body.characterDirection.forward : transform.forward;
            forward.y = 0f;
            return forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
        }

        private Vector3 UserPosition() => body ? body.corePosition : transform.position;
        private Vector3 UserFeet() => body ? body.footPosition : transform.position;
        private Vector3 ActionAnchor() => UserFeet() + Vector3.up * (standChestHeight + definition.modelOffset.y);
        private Vector3 RestPosition() => ActionAnchor() + Quaternion.LookRotation(UserForward()) * definition.standOffset;

        private Vector3 ActionDestination()
        {
            if (!HasLiveTarget)
            {
                return ActionAnchor() + actionOffset;
            }

            var targetCenter = CenterOfMass(actionTarget);
            var towardUser = targetCenter - UserPosition();
            towardUser.y = 0f;
            towardUser = towardUser.sqrMagnitude > 0.0001f ? towardUser.normalized : ActionDirection;

            var destination = targetCenter - towardUser * definition.standoffFromTarget;
            var body = actionTarget.healthComponent.body;
            if (body && body.characterMotor)
            {
                destination.y = Mathf.Max(destination.y, body.footPosition.y + standChestHeight * definition.minChestHeightOverGround);
            }
            return ActionAnchor() + Vector3.ClampMagnitude(destination - ActionAnchor(), definition.standLockLeash);
        }

        /// <summary>Pins the Stand to fixed feet and rotation, optionally at a fixed scale, instead of following its owner.</summary>
        public void Pin(Vector3 feet, Quaternion rotation, float scale = -1f)
        {
            pinned = true;
            pinFeet = feet;
            pinRotation = rotation;
            pinScale = scale;
            PlacePinned();
        }

        /// <summary>Releases the pin, so the Stand returns to following its owner.</summary>
        public void Unpin()
        {
            pinned = false;
            pinScale = -1f;
        }

        private void PlacePinned()
        {
            if (!standRoot)
            {
                return;
            }
            // With no pin scale the Stand keeps the scale it currently has.
            if (pinScale > 0f && standInstance && !Mathf.Approximately(currentModelScale, pinScale))
            {
                currentModelScale = pinScale;
                ApplyModelScale();
            }
            standRoot.rotation = pinRotation;
            // The model hangs at its offset from the root, so the pinned position carries that offset
            // along to put the model's feet where the pin says.
            standRoot.position = pinFeet + pinRotation * (Vector3.up * standChestHeight - definition.modelOffset);
        }

        private void MoveStand(float deltaTime)
        {
            if (!standRoot)
            {
                return;
            }

            if (pinned)
            {
                PlacePinned();
                return;
            }

            var destination = IsActing ? ActionDestination() : RestPosition();
            var facing = IsActing ? ActionDirection : UserForward();
            if (IsActing && HasLiveTarget)
            {
                var toTarget = CenterOfMass(actionTarget) - standRoot.position;
                toTarget.y = 0f;
                if (toTarget.sqrMagnitude > 0.0001f)
                {
                    facing = toTarget.normalized;
                }
            }
            var speed = IsActing ? actionTravelSpeed : definition.standTravelSpeed;
            if (body)
            {
                speed += body.moveSpeed;
            }

            if ((standRoot.position - destination).sqrMagnitude > 3600f)
            {
                standRoot.position = destination;
            }
            else
            {
                standRoot.position = Vector3.MoveTowards(standRoot.position, destination, speed * deltaTime);
            }
            standRoot.rotation = Quaternion.RotateTowards(standRoot.rotation, Quaternion.LookRotation(facing), 1080f * deltaTime);
        }

        private void ApplyFade(float value)
        {
            fadeApplied = value;
            if (!standInstance)
            {
                return;
            }
            if (fadeBlock == null)
            {
                fadeBlock = new MaterialPropertyBlock();
            }
            foreach (var renderer in standInstance.GetComponentsInChildren<Renderer>())
            {
                renderer.GetPropertyBlock(fadeBlock);
                fadeBlock.SetFloat("_Fade", value);
                renderer.SetPropertyBlock(fadeBlock);
                renderer.shadowCastingMode = value < 0.99f ? UnityEngine.Rendering.ShadowCastingMode.Off : UnityEngine.Rendering.ShadowCastingMode.On;
            }
        }

        /// <summary>Creates (or re-creates) the Stand model under the current stand root, using the modelPrefab
        /// set on the StandUser component. The chest height is measured from the model's renderers, and
        /// <paramref name="active"/> decides visibility.
        /// Used both on first spawn and when a skin switch needs to swap the Stand model.</summary>
        private void CreateStandInstance(bool active)
        {
            if (!modelPrefab)
            {
                return;
            }
            standInstance = Instantiate(modelPrefab, standRoot, false);
            standInstance.transform.localRotation = Quaternion.identity;
            currentModelScale = definition.modelScale;
            standInstance.transform.localScale = Vector3.one * currentModelScale;
            standChestHeight = MeasureChestHeight(standInstance);
            chestHeightPerScale = standChestHeight / Mathf.Max(currentModelScale, 0.01f);
            ApplyModelScale();
            standAnimator = standInstance.GetComponentInChildren<Animator>();
            standInstance.SetActive(active);
            showing = active;
            fade = active ? 1f : 0f;
            ApplyFade(fade);
        }

        /// <summary>Swaps the Stand's visible model at runtime — used by skins. The existing model is torn
        /// down and a fresh one instantiated under the same root, so the Stand transform, hitboxes, and
        /// gameplay components (this StandUser, AkGameObj) are all preserved.</summary>
        public void SetStandModel(GameObject prefab)
        {
            if (!prefab || prefab == modelPrefab)
            {
                return;
            }
            modelPrefab = prefab;
            if (!standRoot)
            {
                return;
            }
            var wasVisible = standInstance && standInstance.activeSelf;
            ClearAfterimages();
            if (standInstance)
            {
                Destroy(standInstance);
            }
            pendingAnimation = null;
            CreateStandInstance(wasVisible);
            if (wasVisible)
            {
                PlayStandAnimation("Appear", 0.05f);
            }
        }

        /// <summary>
        /// Runs after the model has been posed for the frame, so the animator's revert-to-default on
        /// deactivation and any mid-frame state change settle before this re-asserts what the Stand
        /// should be doing.
        /// </summary>
        private void LateUpdate()
        {
            KeepPendingAnimation();
            UpdateMovementAnimation();
        }

        /// <summary>
        /// Plays the idle or a movement animation for whichever way the Stand is moving, but only while
        /// the model is already on one of those states.
        /// </summary>
        private void UpdateMovementAnimation()
        {
            if (!standRoot || !standAnimator || !standInstance || !standInstance.activeInHierarchy
                || Time.deltaTime <= 0f)
            {
                movementState = null;
                if (standRoot)
                {
                    lastStandPosition = standRoot.position;
                }
                return;
            }

            var instant = (standRoot.position - lastStandPosition) / Time.deltaTime;
            lastStandPosition = standRoot.position;
            instant.y = 0f;
            // Smoothed so settling on the owner and reaching a point read as one continuous run
            // rather than alternating leaps.
            standVelocity = Vector3.Lerp(standVelocity, instant, 1f - Mathf.Exp(-12f * Time.deltaTime));

            if (pendingAnimation != null || standAnimator.IsInTransition(0))
            {
                return;
            }
            var current = standAnimator.GetCurrentAnimatorStateInfo(0);
            string state = null;
            foreach (var candidate in movementStates)
            {
                if (current.IsName(candidate))
                {
                    state = candidate;
                }
            }
            if (state == null)
            {
                // Left on its own — a manifest or action animation is still running.
                movementState = null;
                return;
            }

            var local = standRoot.InverseTransformDirection(standVelocity);
            var speed = local.magnitude;
            var desired = "Idle";
            if (FloatWhileFollowing)
            {
                if (DashWhileSprinting && body && body.isSprinting && speed > 1.5f)
                {
                    desired = "MoveFast";
                }
            }
            else if (speed > 14f && local.z > 0f)
            {
                desired = "MoveFast";
            }
            else if (speed > 1.5f)
            {
                if (Mathf.Abs(local.x) > Mathf.Abs(local.z))
                {
                    desired = local.x < 0f ? "MoveL" : "MoveR";
                }
                else
                {
                    desired = local.z > 0f ? "MoveF" : "MoveB";
                }
                if (!standAnimator.HasState(0, Animator.StringToHash(desired)))
                {
                    desired = local.z >= 0f ? "MoveF" : "MoveB";
                }
            }
            if (!standAnimator.HasState(0, Animator.StringToHash(desired)))
            {
                desired = "Idle";
            }

            if (desired != state && desired != movementState)
            {
                movementState = desired;
                standAnimator.CrossFadeInFixedTime(desired, fadeInTime, 0);
            }
            else if (desired == state)
            {
                movementState = desired;
            }
        }

        private void Update()
        {
            if (barrage && !IsManifested)
            {
                ClearAfterimages();
            }
            if (standInstance)
            {
                var scaleTarget = pinned && pinScale > 0f ? pinScale : IsActing && definition.actionModelScale > 0f ? definition.actionModelScale : definition.modelScale;
                if (!Mathf.Approximately(currentModelScale, scaleTarget))
                {
                    currentModelScale = Mathf.MoveTowards(currentModelScale, scaleTarget, definition.scaleChangeSpeed * Time.deltaTime);
                    ApplyModelScale();
                }
                var manifest = IsManifested;
                if (manifest != showing)
                {
                    showing = manifest;
                    if (manifest && !standInstance.activeSelf)
                    {
                        standInstance.SetActive(true);
                        fade = 0f;
                        if (body)
                        {
                            standRoot.position = body.corePosition;
                        }
                    }
                    var cue = manifest ? definition.appearSound : definition.disappearSound;
                    if (!string.IsNullOrEmpty(cue))
                    {
                        Util.PlaySound(cue, standRoot.gameObject);
                    }
                }
                if (standInstance.activeSelf)
                {
                    var target = showing ? 1f : 0f;
                    if (fade != target || fadeApplied != fade)
                    {
                        fade = Mathf.MoveTowards(fade, target, Time.deltaTime / (showing ? fadeInTime : fadeOutTime));
                        // It leaves from the body, the same point it would return to if it never arrived.
                        if (!showing && body)
                        {
                            standRoot.position = Vector3.Lerp(body.corePosition, standRoot.position, Mathf.Clamp01(fade + fadeInTime));
                        }
                        ApplyFade(fade);
                    }
                    if (!showing && fade <= 0f)
                    {
                        standInstance.SetActive(false);
                        pendingAnimation = null;
                    }
                }
            }
        }
    }
}
