/*
 * Picks the hurt box of any other team that lies closest to the body's aim direction, within range
 * and line of sight, and shows a stand-tinted indicator on it. FixedUpdate runs the search on a
 * fixed interval and stores the result. It then hands the target to the indicator only while the
 * stand is ready. GetTrackingTarget applies the same readiness check for other callers. Indicator
 * prefabs are cached per color and shared by all trackers.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using R2API;

namespace JJBAMod.Modules.Stands;

[RequireComponent(typeof(CharacterBody))]
public class StandTracker : MonoBehaviour
{
    public float maxTrackingDistance = 14f;
    public float maxTrackingAngle = 25f;
    public float trackerUpdateFrequency = 10f;
    private HurtBox trackingTarget;
    private CharacterBody characterBody;
    private TeamComponent teamComponent;
    private InputBankTest inputBank;
    private StandUser standUser;
    private float trackerUpdateStopwatch;
    /// <summary>
    /// One search object is reused for every refresh instead of being allocated per search.
    /// </summary>
    private readonly BullseyeSearch search = new BullseyeSearch();
    private Indicator indicator;
    private static readonly Dictionary<Color, GameObject> indicatorPrefabs = new Dictionary<Color, GameObject>();

    public static StandTracker Of(GameObject bodyObject)
    {
        return bodyObject ? bodyObject.GetComponent<StandTracker>() : null;
    }

    public HurtBox GetTrackingTarget()
    {
        return StandReady() ? trackingTarget : null;
    }

    private void Awake()
    {
        characterBody = GetComponent<CharacterBody>();
        inputBank = GetComponent<InputBankTest>();
        teamComponent = GetComponent<TeamComponent>();
        standUser = GetComponent<StandUser>();

        var definition = standUser ? Stands.Get(standUser.standKey) : null;
        // Stands with no StandUser or no registered definition fall back to a white indicator.
        indicator = new Indicator(gameObject, IndicatorPrefab(definition != null ? definition.color : Color.white));
    }

    private void OnEnable()
    {
        indicator.active = true;
    }

    private void OnDisable()
    {
        indicator.active = false;
    }

    private bool StandReady()
    {
        // With no StandUser the tracker counts as ready; otherwise the stand must be neither
        // broken nor sealed and must have some gauge left.
        return !standUser || (!standUser.IsBroken && !standUser.IsSealed && standUser.Gauge > 0f);
    }

    private void FixedUpdate()
    {
        trackerUpdateStopwatch += Time.fixedDeltaTime;
        if (trackerUpdateStopwatch < 1f / trackerUpdateFrequency)
        {
            return;
        }
        // Subtracting the interval instead of zeroing keeps leftover time: at frequency 10 a
        // stopwatch of 0.13 leaves 0.03 toward the next search.
        trackerUpdateStopwatch -= 1f / trackerUpdateFrequency;

        if (inputBank)
        {
            SearchForTarget(new Ray(inputBank.aimOrigin, inputBank.aimDirection));
        }

        // Going through GetTrackingTarget hides the indicator while the stand is not ready, even
        // though the search result is kept.
        var target = GetTrackingTarget();
        indicator.targetTransform = target ? target.transform : null;
    }

    private void SearchForTarget(Ray aimRay)
    {
        var teamMask = TeamMask.all;
        if (teamComponent)
        {
            teamMask.RemoveTeam(teamComponent.teamIndex);
        }

        search.teamMaskFilter = teamMask;
        search.filterByLoS = true;
        search.searchOrigin = aimRay.origin;
        search.searchDirection = aimRay.direction;
        search.sortMode = BullseyeSearch.SortMode.Angle;
        // The search starts at the aim origin, which can lie away from the body core, so that
        // offset is added to the range; the exact limit from the core is enforced on the results.
        search.maxDistanceFilter = maxTrackingDistance + Vector3.Distance(aimRay.origin, characterBody.corePosition);
        search.maxAngleFilter = maxTrackingAngle;
        search.RefreshCandidates();
        search.FilterOutGameObject(gameObject);

        // Results are sorted by angle, so the first hurt box within maxTrackingDistance of the
        // core is the one nearest the aim line; the target is null when none qualifies.
        trackingTarget = search.GetResults()
            .FirstOrDefault(hurtBox => hurtBox && (hurtBox.transform.position - characterBody.corePosition).sqrMagnitude <= maxTrackingDistance * maxTrackingDistance);
    }

    private static GameObject IndicatorPrefab(Color color)
    {
        // A cached prefab is reused only if it still exists; a destroyed one is rebuilt and
        // overwrites the entry.
        if (indicatorPrefabs.TryGetValue(color, out var prefab) && prefab)
        {
            return prefab;
        }

        prefab = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/HuntressTrackingIndicator"), "StandTrackingIndicator", false);
        foreach (var spriteRenderer in prefab.GetComponentsInChildren<SpriteRenderer>(true))
        {
            // Tints each sprite with the stand color but keeps that sprite's own alpha.
            spriteRenderer.color = new Color(color.r, color.g, color.b, spriteRenderer.color.a);
        }
        indicatorPrefabs[color] = prefab;
        return prefab;
    }
}
