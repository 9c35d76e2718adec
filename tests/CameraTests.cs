// J20 to J22: a cinematic finisher, a cut-in and a zoom camera on the local player's view.
using System.Linq;
using System.Reflection;
using EntityStates;
using HostStubs;
using JJBAMod.Modules.Stands;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace JJBAMod.Tests
{
    public class CameraTests
    {
        /// <summary>
        /// xUnit builds a new instance for each fact, so every test starts a fresh game and
        /// registers the title text that Finale shows through TitleToken.
        /// </summary>
        public CameraTests() { Game.Start(); JJBAMod.Modules.Language.Add("TEST_FINALE", "Finale"); }

        /// <summary>
        /// A two-segment finisher used by the first three tests. Each segment lasts 15 frames. Only
        /// the first one plays a stand animation and a sound, and OnCutsceneStart flashes the
        /// overlay white if a cinematic exists.
        /// </summary>
        public class Finale : StandCutscene
        {
            /// <summary>
            /// Besides the two real shots, the text holds a three-field "short" line, a blank line
            /// and a CRLF ending. The second test checks that the loader skips the first two and
            /// still reads "b".
            /// </summary>
            public static string Text = "a 0 0 1 3 0 0 -1 0 1 0 50\na 1 0 1 5 0 0 -1 0 1 0 40\nshort 1 2\n\nb 0 0 2 0 0 -1 0 0 0 1 30\r\n";
            protected override Segment[] Segments => new[]
            {
                new Segment { userState = "UserA", standState = "Rush", cameraSegment = "a", frames = 15, sound = "Play_a" },
                new Segment { userState = "UserB", cameraSegment = "b", frames = 15 },
            };
            protected override StandCinematic.Track Track => StandCinematic.LoadTrack(new TextAsset(Text));
            protected override string TitleToken => "TEST_FINALE";
            protected override void OnCutsceneStart() => Cinematic?.Flash(Color.white);
        }

        /// <summary>
        /// CharacterModel keeps disableFade private, so the tests read it by reflection to check
        /// that the cutscene turns it on and then off again.
        /// </summary>
        static readonly FieldInfo fade = typeof(CharacterModel).GetField("disableFade", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Spawns a stand user at (10,0,5) facing +x and gives its animator three layer-2 states so
        /// Playing can tell them apart. It then puts Finale on the "Body" machine. With local false
        /// no local user is added, so the returned rig is null.
        /// </summary>
        static (CharacterBody, CameraRigController, EntityStateMachine, Animator) Start(bool local = true)
        {
            CharacterBody body = Game.Spawn(Game.StandUserPrefab, new Vector3(10f, 0f, 5f), Vector3.right);
            CameraRigController rig = local ? LocalUserManager.AddLocalUser(body).cameraRigController : null;
            Animator animator = body.GetComponent<ModelLocator>().modelTransform.GetComponent<Animator>();
            foreach (string s in new[] { "UserA", "UserB", "BufferEmpty" }) animator.AddState(s, 2);
            EntityStateMachine machine = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
            machine.SetState(new Finale());
            return (body, rig, machine, animator);
        }

        /// <summary>
        /// Clears the local users before destroying the body. The final Step lets the world run
        /// once after the destroy.
        /// </summary>
        static void End(CharacterBody body)
        {
            LocalUserManager.ClearLocalUsers();
            Object.DestroyImmediate(body.gameObject);
            World.Step();
        }

        /// <summary>
        /// Compares within 0.01 units, so small float drift from blending passes. The message
        /// prints both vectors on failure.
        /// </summary>
        static void Near(Vector3 a, Vector3 b) => Assert.True(Vector3.Distance(a, b) < 0.01f, $"{a} != {b}");
        /// <summary>
        /// Returns the first of the three test states that layer 2 is playing, or null when it
        /// plays none of them.
        /// </summary>
        static string Playing(Animator a) => new[] { "UserA", "UserB", "BufferEmpty" }.FirstOrDefault(s => a.GetCurrentAnimatorStateInfo(2).IsName(s));
        /// <summary>
        /// Finds the title by its shown text, the value registered for TEST_FINALE. It is null when
        /// no cutscene title is on screen.
        /// </summary>
        static TextMeshProUGUI Title() => Object.FindObjectsOfType<TextMeshProUGUI>().FirstOrDefault(t => t.text == "Finale");

        [Fact]
        public void FinisherReplaysTheTrackShotByShotThenGivesTheCameraBack()
        {
            var (body, rig, machine, animator) = Start();
            CharacterModel model = animator.GetComponent<CharacterModel>();
            // After a single step the test expects the camera midway between the two keys of shot
            // "a": x 14 and a field of view of 45, halfway between 50 and 40.
            World.Step();
            Near(rig.sceneCam.transform.position, new Vector3(14f, 1f, 5f));
            Assert.Equal(45f, rig.sceneCam.fieldOfView, 2);
            // Together with the first Step this covers 15 sixtieths of a second, the length given
            // to segment "a". The camera should then sit on the shot's last key, looking along -x.
            World.Run(14 / 60f);
            Near(rig.sceneCam.transform.position, new Vector3(15f, 1f, 5f));
            Near(rig.sceneCam.transform.forward, Vector3.left);
            Assert.Equal(40f, rig.sceneCam.fieldOfView, 2);
            // While the cutscene runs, the rig must block both movement and look input and hide
            // the HUD.
            Assert.False(rig.isControlAllowed || rig.isUserLookAllowed || rig.hud.gameObject.activeSelf);
            // The body is made invincible and its model's fade is switched off for the duration.
            Assert.True(body.HasBuff(RoR2Content.Buffs.HiddenInvincibility) && (bool)fade.GetValue(model));
            Assert.Equal("UserA", Playing(animator));
            Assert.True(body.GetComponent<StandUser>().IsInStandAnimation("Rush"));
            Assert.Contains(AkSoundEngine.Posted, p => p.eventName == "Play_a" && p.gameObject == body.gameObject);
            // The title text is a grandchild of the overlay, so going two parents up reaches the
            // canvas that holds the bars, tint and flash.
            TextMeshProUGUI title = Title();
            Transform overlay = title.transform.parent.parent;
            // The title is still fully transparent at the end of the first segment. It is checked
            // again during segment b, where it has faded in.
            Assert.Equal(0f, title.alpha);
            Assert.True(overlay.GetComponent<Canvas>() && overlay.Find("TopBar").GetComponent<Image>().color == Color.black);
            // The top letterbox bar starts at 88% of the screen height, so it covers the top 12%.
            Assert.Equal(0.88f, ((RectTransform)overlay.Find("TopBar")).anchorMin.y, 2);
            Assert.Equal(0.14f, overlay.Find("Tint").GetComponent<Image>().color.a, 2);
            // The white flash from OnCutsceneStart has partly faded after 15 frames, so the test
            // only bounds its alpha between 0.5 and 0.65.
            Assert.InRange(overlay.Find("Flash").GetComponent<Image>().color.a, 0.5f, 0.65f);
            // Half a second later shot "b" holds: the camera is 2 units above the body, looking
            // straight down, with a field of view of 30.
            World.Run(0.5f);
            Near(rig.sceneCam.transform.position, new Vector3(10f, 2f, 5f));
            Near(rig.sceneCam.transform.forward, Vector3.down);
            Assert.Equal(30f, rig.sceneCam.fieldOfView, 2);
            Assert.Equal("UserB", Playing(animator));
            Assert.True(title.alpha > 0.8f && title.color.r == 1f);
            World.Run(0.5f);
            // By now the cutscene has ended. The rig is back to its own 60 field of view, 6 units
            // behind the body (x 4 against the body's 10) and 3 up.
            Assert.Equal(60f, rig.sceneCam.fieldOfView);
            Near(rig.sceneCam.transform.position, new Vector3(4f, 3f, 5f));
            Assert.True(rig.isControlAllowed && rig.hud.gameObject.activeSelf);
            Assert.False(machine.state is Finale);
            Assert.Equal("BufferEmpty", Playing(animator));
            Assert.False((bool)fade.GetValue(model));
            // The overlay outlives the state and goes away within another half second. A destroyed
            // Unity object tests false.
            World.Run(0.5f);
            Assert.False(overlay);
            End(body);
        }

        [Fact]
        public void TrackSkipsShortLinesAndACutShortFinisherLetsGoAtOnce()
        {
            StandCinematic.Track track = StandCinematic.LoadTrack(new TextAsset(Finale.Text));
            // A key exists only for full lines: "short" and the empty name are absent. A null
            // asset gives an empty track instead of throwing.
            Assert.True(track.Has("a") && track.Has("b") && !track.Has("short") && !track.Has(""));
            Assert.False(StandCinematic.LoadTrack(null).Has("a"));
            var (body, rig, machine, animator) = Start();
            World.Run(0.25f);
            // 0.25 s is the 15-frame mark, the end of segment "a", so the cutscene is still
            // running when it is cut short.
            Transform overlay = Title().transform.parent.parent;
            // Leaving the state early must undo everything on the next step: camera, control,
            // animation and fade.
            machine.SetState(new Idle());
            World.Step();
            Assert.Equal(60f, rig.sceneCam.fieldOfView);
            Assert.True(rig.isControlAllowed);
            Assert.Equal("BufferEmpty", Playing(animator));
            Assert.False((bool)fade.GetValue(animator.GetComponent<CharacterModel>()));
            World.Run(0.8f);
            Assert.False(overlay);
            End(body);
        }

        [Fact]
        public void NothingTakesTheViewOfABodyNoLocalCameraFollows()
        {
            // No local user follows this body; a second body at the origin owns the only rig.
            var (body, _, machine, _) = Start(false);
            CharacterBody other = Game.Spawn(Game.StandUserPrefab, Vector3.zero);
            CameraRigController rig = LocalUserManager.AddLocalUser(other).cameraRigController;
            Texture2D tex = new Texture2D(64, 64);
            // A cut-in and a zoom for a body no local camera follows must do nothing: no cut-in
            // object, and Begin returns null.
            StandCutIn.Show(body, tex, 2);
            Assert.Null(StandZoomCamera.Begin(body, Vector3.forward, 1.8f, 1f));
            World.Step();
            Assert.Null(Object.FindObjectOfType<StandCutIn>());
            Assert.Null(Title());
            Assert.Equal(60f, rig.sceneCam.fieldOfView);
            // The view is left alone, but the finisher still makes its user invincible, and the
            // state still ends within 1.3 s.
            Assert.True(body.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            World.Run(1.3f);
            Assert.False(machine.state is Finale);
            Object.DestroyImmediate(body.gameObject);
            End(other);
        }

        [Fact]
        public void CutInSlidesItsStripsInHoldsAndGoes()
        {
            CharacterBody body = Game.Spawn(Game.StandUserPrefab, Vector3.zero);
            LocalUserManager.AddLocalUser(body);
            // The cut-in uses four horizontal strips of a 512x1024 texture, each a quarter of its
            // height. Strip 1 takes v 0.5 to 0.75, the second band from the top.
            StandCutIn.Show(body, new Texture2D(512, 1024), 4);
            StandCutIn cutIn = Object.FindObjectOfType<StandCutIn>();
            RectTransform[] strips = Enumerable.Range(0, 4).Select(i => (RectTransform)cutIn.transform.Find("Panel" + i)).ToArray();
            Assert.Equal(new[] { -1920f, 1920f, -1920f, 1920f }, strips.Select(s => s.anchoredPosition.x));
            Assert.Equal(new Rect(0f, 0.5f, 1f, 0.25f), strips[1].GetComponent<RawImage>().uvRect);
            // With time frozen, the strips still slide in over half a second, so the cut-in does
            // not advance on scaled game time.
            Time.timeScale = 0f;
            World.Run(0.5f);
            Time.timeScale = 1f;
            Assert.All(strips, s => Assert.InRange(s.anchoredPosition.x, -12f, 12f));
            // The strip centres are 561 apart (±0.5 and ±1.5 times 561), so 550-high strips leave
            // an 11-unit gap. The 1100x550 size keeps the 2:1 shape of a 512x256 quarter of the
            // texture.
            Assert.Equal(new[] { 841.5f, 280.5f, -280.5f, -841.5f }, strips.Select(s => s.anchoredPosition.y));
            Assert.Equal(new Vector2(1100f, 550f), strips[0].sizeDelta);
            World.Run(0.6f);
            // Each strip leaves toward the side opposite the one it came in from: strip 0 entered
            // from the left and exits right.
            Assert.True(strips[0].anchoredPosition.x > 1000f && strips[1].anchoredPosition.x < -1000f);
            World.Run(0.3f);
            Assert.False(cutIn);
            End(body);
        }

        [Fact]
        public void ZoomEasesIntoACloseUpAndGivesTheCameraBack()
        {
            CharacterBody body = Game.Spawn(Game.StandUserPrefab, new Vector3(0f, 0f, 3f));
            CameraRigController rig = LocalUserManager.AddLocalUser(body).cameraRigController;
            StandZoomCamera zoom = StandZoomCamera.Begin(body, Vector3.forward, 1.8f, 1f);
            World.Step();
            // One step into the zoom, the field of view has just begun easing down from 60.
            Assert.InRange(rig.sceneCam.fieldOfView, 54f, 55f);
            // With the first Step this is 30 frames, half a second. The camera should reach its
            // close-up here and aim at a point 0.9 above the body at (0,0,3).
            World.Run(29f / 60f);
            Near(rig.sceneCam.transform.position, new Vector3(0.675f, 0.8625f, 5.7f));
            Assert.Equal(43.75f, rig.sceneCam.fieldOfView, 2);
            Near(rig.sceneCam.transform.forward, (new Vector3(0f, 0.9f, 3f) - new Vector3(0.675f, 0.8625f, 5.7f)).normalized);
            Assert.False(rig.isUserLookAllowed || rig.isControlAllowed || rig.hud.gameObject.activeSelf);
            World.Run(0.55f);
            // About a second after Begin, the rig is back at 60 and has given back look input and
            // the HUD. The zoom component is destroyed within another half second.
            Assert.Equal(60f, rig.sceneCam.fieldOfView);
            Assert.True(rig.isUserLookAllowed && rig.hud.gameObject.activeSelf);
            World.Run(0.5f);
            Assert.False(zoom);
            End(body);
        }
    }
}
