using EntityStates;
using RoR2;
using RoR2.UI;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace JJBAMod.Modules.Stands
{
    // Shared scaffolding for the two cinematic finishers. A subclass supplies the timeline - which animation
    // plays on the user and the stand, and what camera bezier it plays under - as plain frame counts; from that
    // this base keeps the body still and invulnerable, steps both through the segments, and paces the whole
    // thing from one definition of the fps so the camera and the animation cannot drift apart.
    public abstract class StandCutscene : BaseState
    {
        // One segment is one stint taken on a single camera shot. An empty `userState` / `standState` holds
        // whatever is already playing there.
        //
        // frames are counted at clipFps
        public struct Segment
        {
            public string userState;
            public string standState;
            public string cameraSegment;
            public float frames;
            public string sound;

            // These let an animation play the specific frames it needs out of a clip instead of all of it.
            public float clipStartFrame;
            public float clipTotalFrames;
            
            public float cameraFirstFrame;
        }

        protected const float clipFps = 30f;

        protected StandUser standUser;
        protected Vector3 forward;

        private static readonly FieldInfo disableFadeField = typeof(CharacterModel).GetField("disableFade", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        private StandCinematic cinematic;
        private int segmentIndex = -1;
        private float segmentStart;
        private float totalDuration;
        private bool ended;
        private CharacterModel characterModel;
        private bool modelFadeWasDisabled;

        // The timeline, camera, title and look. Everything else is shared.
        protected abstract Segment[] Segments { get; }
        protected abstract StandCinematic.Track Track { get; }
        protected abstract string TitleToken { get; }

        protected virtual Color TitleColor => Color.white;
        protected virtual Color TintColor => new Color(TitleColor.r, TitleColor.g, TitleColor.b, 0.14f);
        protected virtual Vector3 StandOffset => new Vector3(0.7f, 0f, -1f);

        protected virtual void OnCutsceneStart() { }
        protected virtual void OnCutsceneEnd() { }
        protected virtual void OnCutsceneExit() { }
        
        protected virtual void OnCutsceneUpdate(float time) { }

        protected virtual float EndHold => 0.2f;

        protected virtual void PlayEndAnimation()
        {
            PlayAnimation("FullBody, Override", "BufferEmpty");
            if (standUser)
                standUser.PlayStandAnimation("Idle", 0.05f);
        }

        protected StandCinematic Cinematic => cinematic;
        protected float Duration => totalDuration;

        public override void OnEnter()
        {
            base.OnEnter();
            standUser = GetComponent<StandUser>();
            forward = characterDirection ? characterDirection.forward : transform.forward;
            forward.y = 0f;
            forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;

            // The cameras are built from the whole sequence, up front.
            var segments = Segments;
            var shots = new StandCinematic.Shot[segments.Length];
            for (int i = 0; i < segments.Length; i++)
            {
                var length = segments[i].frames / clipFps;
                totalDuration += length;
                shots[i] = new StandCinematic.Shot { segment = segments[i].cameraSegment ?? "", duration = length, firstFrame = segments[i].cameraFirstFrame, frameCount = segments[i].frames };
            }

            if (characterMotor)
                characterMotor.velocity = Vector3.zero;
            
            if (standUser)
            {
                standUser.UseStand(0f);

                // Parked off to one side and out of frame for the whole of it - it is the camera that does
                // the travelling.
                var parked = Quaternion.LookRotation(forward) * StandOffset;
                standUser.BeginAction(parked.normalized, parked.magnitude, totalDuration);
            }

            // Invulnerable for the whole of the cut, and a little after it.
            if (NetworkServer.active)
                characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, totalDuration + EndHold + 0.3f);

            // The model's fade is kept off for the cut, and put back as it was on exit.
            var modelTransform = GetModelTransform();
            characterModel = modelTransform ? modelTransform.GetComponent<CharacterModel>() : null;
            if (characterModel && disableFadeField != null)
            {
                modelFadeWasDisabled = (bool)disableFadeField.GetValue(characterModel);
                disableFadeField.SetValue(characterModel, true);
            }

            cinematic = StandCinematic.Begin(characterBody, Track, modelTransform ? modelTransform.position : characterBody.footPosition, Quaternion.LookRotation(forward), modelTransform ? modelTransform.lossyScale.y : 1f, shots, Language.GetString(TitleToken), TitleColor, TintColor);

            OnCutsceneStart();
            NextSegment();
        }

        // Segments are stepped by time on every machine that runs the state. It is pure presentation.
        private void NextSegment()
        {
            segmentIndex++;
            var segments = Segments;
            if (segmentIndex >= segments.Length)
                return;

            segmentStart = fixedAge;
            var segment = segments[segmentIndex];
            var length = segment.frames / clipFps;

            var animator = GetModelAnimator();
            if (!string.IsNullOrEmpty(segment.userState) && segment.clipTotalFrames > 0 && animator)
            {
                animator.SetFloat("ShootGun.playbackRate", 1);
                // Starts the clip part way in, at clipStartFrame out of clipTotalFrames.
                animator.Play(segment.userState, animator.GetLayerIndex("FullBody, Override"), segment.clipStartFrame / segment.clipTotalFrames);
            }
            else if (!string.IsNullOrEmpty(segment.userState))
                PlayAnimation("FullBody, Override", segment.userState, "ShootGun.playbackRate", length, 0f);

            if (standUser && !string.IsNullOrEmpty(segment.standState))
                standUser.PlayStandAnimation(segment.standState, 0.05f);

            if (!string.IsNullOrEmpty(segment.sound))
                Util.PlaySound(segment.sound, gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // For the whole of the cutscene the user stays put - nothing is moving except the camera.
            if (isAuthority && characterMotor && !ended)
                characterMotor.velocity = Vector3.zero;

            // With no animation of its own to signal the next segment, time alone hands off here.
            var segments = Segments;
            if (segmentIndex < segments.Length && fixedAge - segmentStart >= segments[segmentIndex].frames / clipFps)
                NextSegment();

            // After the timing it paces, so the two agree on this fixed update.
            if (!ended)
                OnCutsceneUpdate(fixedAge);
            
            if (!ended && fixedAge >= totalDuration)
            {
                ended = true;
                if (cinematic)
                    cinematic.End();
                OnCutsceneEnd();
                PlayEndAnimation();
            }
            if (isAuthority && fixedAge >= totalDuration + EndHold)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            // Back to a normal third person view and the player back in control, at once - whether the cut
            // ran out or something else cut it short.
            if (cinematic)
                cinematic.End();

            if (characterModel && disableFadeField != null)
                disableFadeField.SetValue(characterModel, modelFadeWasDisabled);

            // A cut that was interrupted still has its full-body pose playing.
            if (!ended)
                PlayAnimation("FullBody, Override", "BufferEmpty");
            OnCutsceneExit();
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Death;
        }
    }
}
