using System.Linq;
using R2API;
using RoR2;
using UnityEngine;

namespace JJBAMod.Modules.Stands
{
    // Everything that makes one stand feel different from another - its health, its resource, how it looks, its
    // skills - lives here as data, so adding a stand means filling one of these in rather than writing a new
    // mod.
    public class StandDefinition
    {
        // The stand's name, as a language token - also the HUD gauge's label.
        public string standNameToken;

        // The "stand model" for visually seeing your stand when its active
        public GameObject standModelPrefab;

        public float actionModelScale;
        
        // The stand's colour - the fill of its HUD gauge.
        public Color color = Color.white;

        // --- the Stand gauge ---------------------------------------------------------------------
        //
        // A shared resource: abilities spend from it and it fills by itself.
        public float maxGauge = 100;
        public float regenPerSecond = 14;
        public float manifestedRegenPerSecond = 5;
        public float regenDelayAfterHit = 1.5f;
        public float regenSlowAfterSpend = 0.75f;
        public float spendRegenMultiplier = 0.4f;

        // --- manifest -------------------------------------------------------------------------------
        // Drawing a stand out for a while: for its length a share of incoming damage is deducted from the
        // gauge instead of the user.
        public float manifestDuration = 2.5f;
        public float absorbFraction = 0.5f; // of a hit's damage the gauge covers while manifested

        // --- fragility ------------------------------------------------------------------------------
        public float fragility = 1.5f;
        
        // --- stand gauge breaking ---------------------------------------------------------------------------------------
        
        // How long it is out of action after breaking, and how much of the gauge it comes back to once it is.
        public float breakDuration = 5f;
        public float breakRecoverFraction = 0.5f;
        public float breakDamageTakenMultiplier = 1.5f;
        public float breakMoveSpeedMultiplier = 0.7f;

        // The gauge regained on a kill
        public float gaugeOnKill = 4f;

        public string appearSound = "Play_JJBA_StandAppear";      // the stand appearing out of its user
        public string disappearSound = "Play_JJBA_StandDisappear";  // and going back in

        // --- how it looks -----------------------------------------------------------------------
        
        // the model's scale
        public float modelScale = 1f;           

        // the rate the model is eased to its scale at
        public float scaleChangeSpeed = 2.5f;

        // where the model sits, in the user's local space, measured from the height of his chest.
        public float chestHeightFraction = 0.72f;
        public Vector3 modelOffset = new Vector3(0, 0.25f, 0);

        // ...and where it drifts to when held still beside the user - off to his side, not over his shoulder.
        public Vector3 standOffset = new Vector3(0.45f, 0f, -0.7f);

        // How fast the stand travels, and how far it may fall behind the user.
        public float standTravelSpeed = 40f;
        public float standLeash = 6f;

        // The same while it is going for a locked target.
        public float standDashSpeed = 90f;
        public float standoffFromTarget = 1f;
        public float standLockLeash = 18f;

        // The stand keeps at least this height over the ground, so it never clips the floor.
        public float minChestHeightOverGround = 0.6f;

        // --- hits -----------------------------------------------------------------------------
        public Vector3 hitboxCenter = new Vector3(0, 0, 1f);
        public Vector3 hitboxSize = new Vector3(3, 3f, 3.2f);
    }
}
