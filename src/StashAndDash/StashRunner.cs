/*
 * Drives the local player's side of the stash once per frame. It detects a new level generator,
 * tells StashNet when a level is loading and when it has generated, and requests a drop at the
 * last living position when the avatar dies. It also reads the store, drop and info keys and shows
 * a reminder near an active extraction point. The panel is created lazily, borrowing font settings
 * from the energy or health counter, and is refreshed every 0.2 s or right after a key press.
 * levelStarted gates death tracking and the panel, so neither acts before the generator reports
 * Generated.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace StashAndDash;

internal class StashRunner : MonoBehaviour
{
    /// <summary>
    /// Compared by reference each frame, so any different instance, including null after unloading,
    /// counts as a level change.
    /// </summary>
    private LevelGenerator lastLevel;   // ktora instancja generatora
    private bool levelStarted;
    private bool wasDead;
    private Vector3 lastAlive;
    /// <summary>
    /// Throttles extraction-point checks to every 0.5 s; remindCooldown separately holds off a
    /// repeat for 25 s after a reminder fires.
    /// </summary>
    private float remindTimer;          // "podejdz do wyjscia"
    private float remindCooldown;
    /// <summary>
    /// Time.time until which the help section is shown; the info key sets it 9 s ahead.
    /// </summary>
    private float infoUntil;
    private float hudTimer;

    private TextMeshProUGUI hud;
    /// <summary>
    /// Replaced in EnsureHud by a size derived from the source counter, then multiplied by the
    /// scale setting on every refresh.
    /// </summary>
    private float baseSize = 16f;

    private void Update()
    {
        TrackLevel();
        TrackDeath();
        Keys();
        Reminder();

        // Keys zeroes hudTimer before this test, so a key press redraws the panel on the same
        // frame.
        if ((hudTimer -= Time.deltaTime) <= 0f)
        {
            hudTimer = 0.2f;
            UpdateHud();
        }
    }

    private void TrackLevel()
    {
        var level = LevelGenerator.Instance;
        // LevelLoading fires on every reference change, and clearing levelStarted lets NewLevel
        // run exactly once when the new generator reports Generated.
        if (level != lastLevel)
        {
            lastLevel = level;
            levelStarted = false;
            StashNet.LevelLoading();
        }
        if (level && level.Generated && !levelStarted && PlayerAvatar.instance)
        {
            levelStarted = true;
            // Each level starts from a living state, so a death at the very start is still caught
            // as a new transition.
            wasDead = false;
            StashNet.NewLevel();
        }
    }

    private void TrackDeath()
    {
        var pa = PlayerAvatar.instance;
        if (!pa || !levelStarted)
            return;

        // Either flag counts as dead, matching the checks in KeysAllowed and UpdateHud.
        bool dead = pa.deadSet || pa.isDisabled;
        if (!dead)
            lastAlive = pa.transform.position;    // "worek zostanie gdzie padl"

        // Only the alive-to-dead edge fires, once per death. The position is raised 0.8 above the
        // last living point, so a player last at y=2 drops at y=2.8. true is passed here, whereas
        // the key path in TryDrop passes false.
        if (dead && !wasDead && Stash.Items.Count > 0 && SemiFunc.RunIsLevel())
            StashNet.RequestDrop(lastAlive + Vector3.up * 0.8f, true);

        wasDead = dead;
    }

    // Klawisze dzialaja tylko poza chatem i menu, dla zywego gracza.
    private static bool KeysAllowed()
    {
        if (ChatManager.instance && ChatManager.instance.chatActive)
            return false;
        if (MenuManager.instance && MenuManager.instance.currentMenuPage)
            return false;
        var pa = PlayerAvatar.instance;
        return pa && !pa.deadSet && !pa.isDisabled;
    }

    private void Keys()
    {
        bool store = Input.GetKeyDown(Plugin.CfgStoreKey.Value);
        bool drop = Input.GetKeyDown(Plugin.CfgDropKey.Value);
        bool info = Input.GetKeyDown(Plugin.CfgInfoKey.Value);
        // KeysAllowed is only evaluated when at least one of the three keys went down this frame.
        if (!(store || drop || info) || !KeysAllowed())
            return;

        if (info)
            infoUntil = Time.time + 9f;
        if (store)
            TryStore();
        if (drop)
            TryDrop();
        hudTimer = 0f;
    }

    private static ValuableObject Held()
    {
        var pg = PhysGrabber.instance;
        if (!pg || !pg.grabbed || !pg.grabbedPhysGrabObject)
            return null;
        return pg.grabbedPhysGrabObject.GetComponent<ValuableObject>();
    }

    private static void TryStore()
    {
        if (!SemiFunc.RunIsLevel())
        {
            Feedback.Deny("notlevel");
            return;
        }
        var pg = PhysGrabber.instance;
        if (!pg || !pg.grabbed || !pg.grabbedPhysGrabObject)
        {
            Feedback.Deny("nothing");
            return;
        }
        var v = pg.grabbedPhysGrabObject.GetComponent<ValuableObject>();
        if (!v)
        {
            Feedback.Deny("notvaluable");
            return;
        }

        // Refusal yields null when the item can be stored; "full" is handled apart because its
        // message also needs the cost and Stash.Free.
        var reason = Stash.Refusal(v, out int cost);
        if (reason == "full")
        {
            Feedback.Deny("full", cost, Stash.Free);
            return;
        }
        if (reason != null)
        {
            Feedback.Deny(reason);
            return;
        }

        // The grab is released before the store is requested; -1 is passed when the valuable has
        // no photonView.
        pg.ReleaseObject(v.photonView ? v.photonView.ViewID : -1, 0.5f);
        StashNet.RequestStore(v, cost);
    }

    private static void TryDrop()
    {
        if (StashNet.Busy)
        {
            Feedback.Deny("wait");
            return;
        }
        if (Stash.Items.Count == 0)
        {
            Feedback.Deny("empty");
            return;
        }
        // Only exactly zero blocks; a negative count, shown as "?" in the panel, lets the request
        // through.
        if (StashNet.BagsLeft == 0)
        {
            Feedback.Deny("nobags");
            return;
        }
        StashNet.RequestDrop(DropPoint(), false);
    }

    // Punkt zrzutu: promien z kamery do przodu, tuz przed przeszkoda albo ok. metr przed graczem.
    private static Vector3 DropPoint()
    {
        var cam = Camera.main;
        // Falls back to the avatar's transform when there is no main camera.
        var t = cam ? cam.transform : PlayerAvatar.instance.transform;
        var origin = t.position;
        var dir = t.forward;
        // Limits pitch before renormalising: forward (0.6, -0.8, 0) becomes (0.6, -0.4, 0), then
        // about (0.83, -0.55, 0).
        dir.y = Mathf.Clamp(dir.y, -0.4f, 0.3f);
        dir.Normalize();
        int mask = LayerMask.GetMask("Default");
        // Only the Default layer within 1.4 is tested, ignoring triggers; on a hit the point is
        // backed off 0.45 along the ray toward the origin.
        if (Physics.Raycast(origin, dir, out var hit, 1.4f, mask, QueryTriggerInteraction.Ignore))
            return hit.point - dir * 0.45f;
        return origin + dir * 1f - Vector3.up * 0.2f;
    }

    // Przypomnienie o schowku, gdy gracz stoi blisko aktywnego punktu ekstrakcji.
    private void Reminder()
    {
        // The cooldown counts down every frame, even on frames the throttle skips.
        remindCooldown -= Time.deltaTime;
        if ((remindTimer -= Time.deltaTime) > 0f)
            return;
        remindTimer = 0.5f;

        if (Stash.Items.Count == 0 || remindCooldown > 0f || !SemiFunc.RunIsLevel())
            return;
        var pa = PlayerAvatar.instance;
        var rd = RoundDirector.instance;
        if (!pa || pa.deadSet || !rd || rd.extractionPointList == null)
            return;

        foreach (var go in rd.extractionPointList)
        {
            if (!go)
                continue;
            var point = go.GetComponent<ExtractionPoint>();
            if (!point || point.currentState != ExtractionPoint.State.Active)
                continue;
            // The first active point within 9 units triggers one reminder with the stash total and
            // starts the cooldown.
            if (Vector3.Distance(go.transform.position, pa.transform.position) > 9f)
                continue;
            Feedback.Remind(Stash.Total);
            remindCooldown = 25f;
            return;
        }
    }

    private void UpdateHud()
    {
        var pa = PlayerAvatar.instance;
        var held = Held();
        bool info = Time.time < infoUntil;
        // Hidden unless alive in a generated level, and then shown only if always-on is set or
        // there is something to show.
        bool showNow = levelStarted && pa && !pa.deadSet && !pa.isDisabled
                       && SemiFunc.RunIsLevel()
                       && (Plugin.CfgHudAlways.Value || Stash.Items.Count > 0 || held || info
                           || StashNet.Busy);

        if (!showNow)
        {
            if (hud)
                hud.gameObject.SetActive(false);
            return;
        }
        // Returns false while neither counter exists; the panel stays hidden and creation is
        // retried on the next refresh.
        if (!EnsureHud())
            return;
        hud.gameObject.SetActive(true);
        hud.fontSize = baseSize * Plugin.CfgHudScale.Value;
        PlaceHud();

        var sb = new System.Text.StringBuilder();
        // A negative BagsLeft is shown as "?".
        string bags = StashNet.BagsLeft < 0 ? "?" : StashNet.BagsLeft.ToString();
        sb.Append("<color=#FFD24A>").Append(Lang.M("hud", Stash.Used, Stash.Capacity(),
            Lang.Money(Stash.Total), bags)).Append("</color>");
        if (held)
        {
            // Uses the same Refusal as TryStore, so the preview matches what the store key would
            // do.
            var reason = Stash.Refusal(held, out int cost);
            string name = Plugin.Clean(held.name);
            if (reason == null)
                sb.Append("\n<color=#FFFFFF>").Append(Lang.M("hudheld", Plugin.CfgStoreKey.Value,
                    name, Lang.Money(Mathf.RoundToInt(held.dollarValueCurrent)), cost))
                  .Append("</color>");
            else
                sb.Append("\n<color=#B0B0B0>").Append(Lang.M("hudhelddeny", name,
                    reason == "full" ? Lang.M("full", cost, Stash.Free) : Lang.M(reason))).Append("</color>");
        }
        if (info)
        {
            sb.Append("\n<size=80%><color=#E0E0E0>").Append(Lang.M("info",
                Plugin.CfgStoreKey.Value, Plugin.CfgDropKey.Value,
                Plugin.CfgCostTiny.Value, Plugin.CfgCostSmall.Value,
                Plugin.CfgCostMedium.Value, Plugin.CfgCostBig.Value,
                Stash.Capacity(), Plugin.CfgBaseSlots.Value, Plugin.CfgSlotsPerStrength.Value,
                Plugin.CfgMaxSlots.Value, bags));
            // The item list, with value and cost per entry, appears only inside the help section.
            if (Stash.Items.Count > 0)
            {
                sb.Append("\n").Append(Lang.M("items"));
                foreach (var e in Stash.Items)
                    sb.Append("\n - ").Append(e.Name).Append("  $").Append(Lang.Money(e.Value))
                      .Append("  (").Append(e.Cost).Append(")");
            }
            sb.Append("</color></size>");
        }
        hud.text = sb.ToString();
    }

    private bool EnsureHud()
    {
        if (hud)
            return true;
        // czcionke bierzemy z licznika energii, a gdy go brak - z licznika zdrowia
        var src = (EnergyUI.instance && EnergyUI.instance.Text) ? EnergyUI.instance.Text
                  : (HealthUI.instance ? HealthUI.instance.Text : null);
        if (!src)
            return false;

        var go = new GameObject("StashAndDash HUD", typeof(RectTransform));
        // Parented to the source's canvas root when available, otherwise to the source's parent;
        // false keeps local layout values.
        go.transform.SetParent(src.canvas ? src.canvas.transform : src.transform.parent, false);
        hud = go.AddComponent<TextMeshProUGUI>();
        hud.font = src.font;
        hud.fontSharedMaterial = src.fontSharedMaterial;
        // 42% of the source size with a floor of 12: a source of 48 gives 20.16, while a source of
        // 20 would give 8.4 and is raised to 12.
        baseSize = Mathf.Max(12f, src.fontSize * 0.42f);
        hud.enableWordWrapping = false;
        hud.overflowMode = TextOverflowModes.Overflow;
        hud.alignment = TextAlignmentOptions.TopLeft;
        hud.raycastTarget = false;
        hud.richText = true;

        var rt = hud.rectTransform;
        // Anchor and pivot at top-left, so anchoredPosition is an offset from the parent's
        // top-left corner.
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.sizeDelta = new Vector2(900f, 300f);
        return true;
    }

    // Wyrównujemy lewy górny róg tuż pod paskiem.
    private void PlaceHud()
    {
        // Recomputed on every refresh, so the panel follows the counter if it moves.
        var src = (EnergyUI.instance && EnergyUI.instance.Text) ? EnergyUI.instance.Text
                  : (HealthUI.instance ? HealthUI.instance.Text : null);
        var root = hud.rectTransform.parent as RectTransform;
        if (!src || !root)
            return;
        var corners = new Vector3[4];
        src.rectTransform.GetWorldCorners(corners);
        var local = root.InverseTransformPoint(corners[0]);   // lewy dolny róg paska
        var r = root.rect;
        // The left edge of the counter is measured from the parent's left edge, with a minimum of
        // 16.
        float x = Mathf.Max(16f, local.x - r.xMin);
        // Measured down from the parent's top with a 6 gap plus the configured offset, then capped
        // at -60: a counter bottom 40 below the top gives -46, which becomes -60.
        float y = local.y - r.yMax - 6f - Plugin.CfgHudOffset.Value;
        y = Mathf.Min(y, -60f);
        hud.rectTransform.anchoredPosition = new Vector2(x, y);
    }
}
