using System.Linq;
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace JJBAMod.Modules.Stands
{
    // The shared skeleton for a stand's melee rush: a barrage of hits, then a finishing blow.
    //
    // Cancelling leaves the rush at once, and the stand is wound down on the way out.
    public abstract class StandRush : BaseSkillState
    {
        // How long the barrage and the final blow take, before attack speed.
        public static float baseRushDuration = 1.4f;
        public static float baseFinishDuration = 0.5f;

        // How far out the stand goes when nothing is locked.
        public static float untargetedReach = 2.6f;
      
        // The longest the rush waits for the stand to arrive before it starts anyway.
        public static float maxWindup = 0.3f;

        private float rushDuration;
        private float finishDuration;

        // How long the rush waited for the stand to arrive; the rush's own clock starts after it.
        private float windup;
        private bool arrived;

        // How many of the rush's hits have been delivered so far. Tracked separately from the rush's age so
        // that a long frame still lands every hit that was due in it.
        private int hitsDone;
        private bool finished;
        private Vector3 rushDirection;
        private HurtBoxReference lockedTarget;

        protected StandUser standUser;

        protected abstract int Hits { get; }

        protected abstract float HitDamageCoefficient { get; }
        protected abstract float FinisherDamageCoefficient { get; }
        protected abstract float StandCost { get; }
        protected abstract string StartSound { get; }
        protected abstract string FinishSound { get; }
        protected abstract string[] SwingSounds { get; }
        protected abstract NetworkSoundEventDef[] HitSounds { get; }
        
        private float TotalDuration => rushDuration + finishDuration;

        // How far through the rush proper the rush is - the windup is waiting, not rushing, so it neither
        // spaces the hits nor counts towards them.
        private float RushAge => fixedAge - windup;

        public override void OnEnter()
        {
            base.OnEnter();
            rushDuration = baseRushDuration / attackSpeedStat;
            finishDuration = baseFinishDuration / attackSpeedStat;
            standUser = GetComponent<StandUser>();

            if (isAuthority)
            {
                rushDirection = GetAimRay().direction;

                // Whatever the stand was following going in - usually the same enemy that triggered this.
                var tracker = StandTracker.Of(gameObject);
                lockedTarget = HurtBoxReference.FromHurtBox(tracker ? tracker.GetTrackingTarget() : null);
            }

            PlayAnimation("Gesture, Override", "StandRush", "ThrowBomb.playbackRate", TotalDuration, 0f);
            Util.PlaySound(StartSound, gameObject);

            if (standUser)
            {
                standUser.UseStand(StandCost);

                // Bounded in case the stand never arrives, since the rush has to start regardless.
                var arriveDeadline = TotalDuration + maxWindup;

                var lockedHurtBox = lockedTarget.ResolveHurtBox();
                if (lockedHurtBox)
                    standUser.BeginTargetedAction(lockedHurtBox, arriveDeadline, 0.15f);
                else
                    standUser.BeginAction(rushDirection, untargetedReach, arriveDeadline);

                // Following the aim whenever nothing is locked is what keeps the rush (and its finisher)
                // from landing on a point that has gone - the user turns away mid-animation.
                standUser.FollowAimWhenUntargeted(untargetedReach);

                standUser.PlayStandAnimation("Rush", 0.05f);
                standUser.ShowAfterimages("Rush", rushDuration + maxWindup, 4);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Keep the stand on its rush animation for as long as the barrage runs.
            if (!finished && standUser && standUser.IsManifested && !standUser.IsInStandAnimation("Rush"))
                standUser.PlayStandAnimation("Rush", 0.05f);

            // The rush waits for the stand to arrive, or at the latest for maxWindup.
            if (!arrived)
            {
                arrived = !standUser || standUser.ActionArrived(1.5f) || fixedAge >= maxWindup;

                if (!arrived)
                {
                    windup = fixedAge;
                    return;
                }
            }

            // Deliver on time rather than per frame: a skip over the length of one hit's interval still lands
            // every hit, at the point it would have landed on a framerate where it didn't skip.
            var hitsDue = Mathf.Min(Hits, Mathf.FloorToInt(RushAge / rushDuration * Hits) + 1);
            while (hitsDone < hitsDue)
            {
                hitsDone++;

                Util.PlaySound(SwingSounds[hitsDone % SwingSounds.Length],
                    standUser ? standUser.StandObject : gameObject);

                if (isAuthority)
                    Hit(HitDamageCoefficient, 250, 0);
            }

            if (!finished && RushAge >= rushDuration)
            {
                finished = true;

                Util.PlaySound(FinishSound, gameObject);

                if (standUser)
                {
                    // The afterimages belong to the barrage, which is over.
                    standUser.ClearAfterimages();

                    // Straight into the heavy swing. Only if that clip exists though, since an unregistered
                    // state would leave the pose frozen on the last jab instead.
                    standUser.PlayStandAnimation(standUser.HasStandAnimation("RushFinish") ? "RushFinish" : "Punch3", 0.05f);
                }

                if (isAuthority)
                    Hit(FinisherDamageCoefficient, 3000, 2);
            }

            if (isAuthority && RushAge >= TotalDuration)
                outer.SetNextStateToMain();
        }

        private void Hit(float coefficient, float force, int soundIndex)
        {
            if (!standUser || !standUser.rushHitBoxGroup)
                return;

            // The hitboxes are the stand's, and the push goes the way its action points.
            var direction = standUser.ActionDirection;
            var attack = new OverlapAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                damage = coefficient * damageStat,
                procCoefficient = coefficient < 1 ? 0.5f : 1f,
                hitEffectPrefab = SharedEffects.punchHitImpactEffect,
                forceVector = direction * force,
                pushAwayForce = 0,
                hitBoxGroup = standUser.rushHitBoxGroup,
                isCrit = RollCrit(),
                damageType = DamageTypeCombo.GenericSpecial,
                impactSound = HitSounds[Mathf.Min(soundIndex, HitSounds.Length - 1)].index
            };

            attack.Fire();
        }

        public override void OnExit()
        {
            if (standUser)
            {
                // A cancelled rush puts the stand back to idle.
                if (!finished)
                    standUser.PlayStandAnimation("Idle", 0.05f);

                // A cancelled rush's afterimages would otherwise hang behind the stand until they faded on their own.
                standUser.ClearAfterimages();

                // The pursuit is this rush's, and ends with it.
                standUser.StopFollowingAim();
            }

            base.OnExit();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(rushDirection);
            writer.Write(lockedTarget);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            rushDirection = reader.ReadVector3();
            lockedTarget = reader.ReadHurtBoxReference();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
