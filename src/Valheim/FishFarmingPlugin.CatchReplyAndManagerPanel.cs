/*
 * Handles the client's reply to a catch-permit request, decides whether removing a fish must be
 * blocked to keep a species' last pair in the pond, and tags fish with their pond and world of
 * origin in their ZDO. It also draws the pond manager window and tabs with IMGUI, using textures
 * it generates itself. OnGUI runs every frame: the nearby-pond HUD shows only while the panel is
 * hidden, and the window shows only while it is visible and CanManagePond allows it. Styles are
 * built lazily by EnsureStyles and torn down by ChangePanelScale, so the next OnGUI rebuilds them
 * at the new scale.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Tallavia.FishFarming.Valheim
{
    public sealed partial class FishFarmingPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Clients only: the payload is "decision|fishId", split at the first '|', so "ALLOW|abc"
        /// gives decision "ALLOW" and fishId "abc", and any later '|' stays part of the ID.
        /// </summary>
        private void OnCatchPermitReply(long sender, string payload)
        {
            // The server never handles its own replies, and messages from any peer other than the
            // server are dropped.
            if (isServer || sender != GetServerPeerId() || string.IsNullOrEmpty(payload)) return;
            int separator = payload.IndexOf('|');
            if (separator < 0) return;
            string decision = payload.Substring(0, separator);
            string fishId = payload.Substring(separator + 1);
            // A reply counts only while its request is pending; the entry is removed right away,
            // so a duplicate or late reply for the same ID stops here.
            if (!pendingCatchRequests.ContainsKey(fishId)) return;
            pendingCatchRequests.Remove(fishId);
            bool allowFloatCatch;
            // If no rod entry exists, TryGetValue leaves allowFloatCatch false, so the retry below
            // takes the pickup path.
            pendingCatchFromRod.TryGetValue(fishId, out allowFloatCatch);
            pendingCatchFromRod.Remove(fishId);
            if (decision != "ALLOW")
            {
                // Only a "RESERVE" decision shows a notice, for the species of the first cached
                // fish with this ID; any other non-ALLOW decision is dropped silently.
                if (decision == "RESERVE") foreach (Fish f in GetCachedFishList()) if (f != null && GetPersistentFishId(f) == fishId) { NotifyReserveDenied(NormalizePrefabName(f.gameObject.name)); break; }
                return;
            }
            // The species count comes from the last server snapshot. If no cached fish has the ID,
            // or the count is 2 or less, no permit is stored: a count of 3 goes on, a count of 2
            // returns.
            int count = 0;
            foreach (Fish f in GetCachedFishList()) if (f != null && GetPersistentFishId(f) == fishId) { hudCounts.TryGetValue(NormalizePrefabName(f.gameObject.name), out count); break; }
            if (count <= 2) return;
            permittedCounts[fishId] = count;
            // The permit runs for two seconds of unscaled time after the reply arrives.
            clientCatchPermits[fishId] = Time.unscaledTime + 2f;
            if (Player.m_localPlayer == null) return;
            // Only the first fish with this ID that lies inside the HUD zone gets the vanilla
            // action retried.
            foreach (Fish fish in GetCachedFishList())
            {
                if (fish == null || GetPersistentFishId(fish) != fishId || !IsInsideHudZone(fish.transform.position)) continue;
                // Reflection failures are logged as a warning and not rethrown, so one bad retry
                // cannot break the message handler.
                try
                {
                    if (allowFloatCatch)
                    {
                        MethodInfo catchMethod = null;
                        // Finds a static FishingFloat method named Catch that takes two parameters
                        // with Fish first, and calls it with the fish and the local player; if
                        // none is found, nothing happens.
                        foreach (MethodInfo method in typeof(FishingFloat).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                        {
                            ParameterInfo[] parameters = method.GetParameters();
                            if (method.Name == "Catch" && parameters.Length == 2 && parameters[0].ParameterType == typeof(Fish)) { catchMethod = method; break; }
                        }
                        if (catchMethod != null) catchMethod.Invoke(null, new object[] { fish, Player.m_localPlayer });
                    }
                    else
                    {
                        // Without a rod entry, the fish's own Pickup method is called instead, but
                        // only when it takes exactly one parameter.
                        MethodInfo pickup = AccessTools.Method(typeof(Fish), "Pickup");
                        if (pickup != null && pickup.GetParameters().Length == 1) pickup.Invoke(fish, new object[] { Player.m_localPlayer });
                    }
                }
                catch (Exception ex) { Logger.LogWarning("Deferred vanilla catch retry failed: " + ex.Message); }
                // The loop stops after the first matching fish, whether or not the call succeeded.
                break;
            }
        }

        /// <summary>
        /// Returns true when this removal would leave a species with its last pair. The server
        /// counts live fish in the pond, and the client trusts the latest snapshot count.
        /// </summary>
        private bool ShouldBlockFishRemoval(Fish fish, string species)
        {
            // With protection switched off, or its config entry missing, removal is never blocked.
            if (fish == null || string.IsNullOrEmpty(species) || protectLastBreedingPair == null || !protectLastBreedingPair.Value) return false;
            if (isServer)
            {
                // The server applies the rule only to fish inside an enabled pond boundary.
                if (serverPond == null || !zoneEnabled.Value || !IsInsidePond(fish.transform.position)) return false;
                int remaining = 0;
                // The count includes the fish being removed, so 3 present gives remaining 3 and
                // allows removal, while 2 present blocks it.
                foreach (Fish other in GetCachedFishList()) if (other != null && other.gameObject.activeInHierarchy && NormalizePrefabName(other.gameObject.name) == species && IsInsidePond(other.transform.position)) remaining++;
                return remaining <= 2;
            }
            int knownCount;
            // A client blocks only with a registered connection, a known zone and a snapshot no
            // older than 6 seconds. If no snapshot has arrived (negative timestamp), or the
            // species has no count, it does not block.
            return registered && hudZoneKnown && IsInsideHudZone(fish.transform.position) && lastSnapshotReceivedAt >= 0f && Time.unscaledTime - lastSnapshotReceivedAt <= 6f && hudCounts.TryGetValue(species, out knownCount) && knownCount <= 2;
        }

        private static bool ShouldProtectLastPair(int count)
        {
            return count == 2;
        }

        /// <summary>
        /// Only the owner of the net view writes the tag. A false return means no origin was
        /// recorded, and a world key is required so tags never mix between worlds.
        /// </summary>
        private bool MarkFishOrigin(Fish fish)
        {
            if (fish == null || string.IsNullOrEmpty(currentWorldKey)) return false;
            ZNetView view = fish.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return false;
            ZDO zdo = view.GetZDO();
            if (zdo == null) return false;
            zdo.Set(OriginPondKey, pondId.Value);
            zdo.Set(OriginWorldKey, currentWorldKey);
            return true;
        }

        /// <summary>
        /// Both stored keys must match the current world and pond. The world key is checked as
        /// non-empty first, so an untagged fish's default value cannot match.
        /// </summary>
        private bool IsPondOffspring(Fish fish)
        {
            if (fish == null || string.IsNullOrEmpty(currentWorldKey)) return false;
            ZNetView view = fish.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            ZDO zdo = view.GetZDO();
            return zdo != null && zdo.GetString(OriginWorldKey, "") == currentWorldKey && zdo.GetString(OriginPondKey, "") == pondId.Value;
        }
        /// <summary>
        /// Headless batch mode draws nothing. The HUD and the manager window never appear in the
        /// same frame, because the HUD needs the panel hidden.
        /// </summary>
        private void OnGUI()
        {
            if (Application.isBatchMode) return;
            if (visible) EnforceCursorVisible();
            if (showPondHud.Value && !visible && IsPlayerNearPond()) DrawPondHud();
            if (!visible || !CanManagePond()) return;
            // Scale is clamped to 0.8–1.4 and the window fits the screen less a 24 px margin: at
            // scale 1 on 1920x1080 it is min(1896,1080)=1080 by min(1056,740)=740.
            float scale = Mathf.Clamp(uiScale.Value, 0.8f, 1.4f);
            float preferredWidth = Mathf.Min(Screen.width - 24f, 1080f * scale);
            float preferredHeight = Mathf.Min(Screen.height - 24f, 740f * scale);
            if (window.width != preferredWidth || window.height != preferredHeight)
            {
                // The window keeps a minimum size of 300x290 and is clamped back onto the screen
                // after a resize.
                window.width = Mathf.Max(300f, preferredWidth);
                window.height = Mathf.Max(290f, preferredHeight);
                window.x = Mathf.Clamp(window.x, 0f, Mathf.Max(0f, Screen.width - window.width));
                window.y = Mathf.Clamp(window.y, 0f, Mathf.Max(0f, Screen.height - window.height));
            }
            EnsureStyles();
            // Both colours are saved and restored so the white tint does not leak into other mods'
            // or the game's IMGUI drawing.
            Color previousColor = GUI.color;
            Color previous = GUI.backgroundColor;
            GUI.color = Color.white;
            GUI.backgroundColor = Color.white;
            // GUI.Window returns the dragged rectangle, which is stored back so the window keeps
            // its position between frames.
            window = GUI.Window(61291, window, DrawWindow, GUIContent.none, windowStyle);
            GUI.backgroundColor = previous;
            GUI.color = previousColor;
        }

        /// <summary>
        /// Builds a 4x48 vertical gradient. Row 0 (the texture's bottom) is the bottom colour and
        /// row 47 is the top colour, with t = y/47, and Clamp stops the ends from blending with
        /// each other.
        /// </summary>
        private static Texture2D MakePanelTexture(Color top, Color bottom)
        {
            Texture2D texture = new Texture2D(4, 48, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < texture.height; y++)
            {
                float t = y / (float)(texture.height - 1);
                Color color = Color.Lerp(bottom, top, t);
                for (int x = 0; x < texture.width; x++) texture.SetPixel(x, y, color);
            }
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Builds a 64x64 framed panel. Each pixel's distance to the nearest border picks a band:
        /// 0–1 iron, 2–3 gold, 4 highlight, 5–7 dark, 9 brown, 10 iron, and 8 or 11+ shows the
        /// gradient.
        /// </summary>
        private static Texture2D MakeNorseFrame(Color top, Color bottom, bool compact)
        {
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            Color iron = new Color(0.20f, 0.105f, 0.035f, 1f);
            Color ironHighlight = new Color(0.60f, 0.36f, 0.135f, 1f);
            Color gold = new Color(0.86f, 0.58f, 0.245f, 1f);
            for (int x = 0; x < 64; x++)
            {
                for (int y = 0; y < 64; y++)
                {
                    float fill = x / 63f;
                    Color color = Color.Lerp(bottom, top, fill);
                    // For example, loop position x=2, y=30 gives edge = min(30,33,2,61) = 2, which
                    // is gold.
                    int edge = Mathf.Min(Mathf.Min(y, 63 - y), Mathf.Min(x, 63 - x));
                    if (edge <= 1) color = iron;
                    else if (edge <= 3) color = gold;
                    else if (edge == 4) color = ironHighlight;
                    else if (edge <= 7) color = new Color(0.075f, 0.047f, 0.029f, 1f);
                    else if (edge == 9) color = new Color(0.43f, 0.28f, 0.13f, 1f);
                    else if (edge == 10) color = iron;
                    // Within 6 to 18 pixels of two borders, each corner gets an ornament: a
                    // diagonal where both distances are about equal (under 15), a crossing line
                    // where they sum to about 23, and gold bars 8 pixels in.
                    int diagonalX = Mathf.Min(y, 63 - y);
                    int diagonalY = Mathf.Min(x, 63 - x);
                    if (diagonalX < 19 && diagonalY < 19 && diagonalX > 5 && diagonalY > 5)
                    {
                        if ((Mathf.Abs(diagonalX - diagonalY) <= 1 && diagonalX < 15) || (Mathf.Abs(diagonalX + diagonalY - 23) <= 1 && diagonalX >= 10 && diagonalY >= 10)) color = ironHighlight;
                        if ((diagonalX == 8 && diagonalY >= 8 && diagonalY <= 14) || (diagonalY == 8 && diagonalX >= 8 && diagonalX <= 14)) color = gold;
                    }
                    // The loop variables are written swapped, so the gradient by x runs along
                    // texture rows, matching the vertical panels.
                    texture.SetPixel(y, x, color);
                }
            }
            texture.Apply();
            // The name marks whether the frame is the compact HUD version or the window version.
            texture.name = compact ? "TALLAVIA_HudNorseFrame" : "TALLAVIA_WindowNorseFrame";
            return texture;
        }

        // Every style state gets an opaque background so the base skin cannot show through.
        private static void SetOpaqueBackgroundStates(GUIStyle style, Texture2D normal, Texture2D active)
        {
            style.normal.background = normal;
            style.hover.background = active ?? normal;
            style.focused.background = normal;
            style.active.background = active ?? normal;
            style.onNormal.background = normal;
            style.onHover.background = active ?? normal;
            style.onFocused.background = normal;
            style.onActive.background = active ?? normal;
        }

        /// <summary>
        /// Runs once until boxStyle is cleared again. If Jotunn's GUIManager is missing, the fonts
        /// stay null and the copied skin's font is used.
        /// </summary>
        private void EnsureStyles()
        {
            if (boxStyle != null) return;
            float scale = Mathf.Clamp(uiScale.Value, 0.8f, 1.4f);
            Font font = null;
            Font boldFont = null;
            if (GUIManager.Instance != null)
            {
                font = GUIManager.Instance.AveriaSerif;
                boldFont = GUIManager.Instance.AveriaSerifBold;
            }

            backgroundTexture = MakePanelTexture(
                new Color(0.18f, 0.145f, 0.115f, 0.98f),
                new Color(0.115f, 0.085f, 0.070f, 0.98f));
            panelTexture = MakePanelTexture(
                new Color(0.13f, 0.115f, 0.100f, 0.99f),
                new Color(0.080f, 0.071f, 0.063f, 0.99f));
            menuTexture = MakePanelTexture(
                new Color(0.27f, 0.235f, 0.190f, 0.98f),
                new Color(0.18f, 0.15f, 0.12f, 0.98f));
            buttonTexture = MakePanelTexture(
                new Color(0.26f, 0.235f, 0.205f, 1f),
                new Color(0.14f, 0.125f, 0.115f, 1f));
            activeTexture = MakePanelTexture(
                new Color(0.46f, 0.32f, 0.18f, 1f),
                new Color(0.26f, 0.17f, 0.10f, 1f));
            ornateWindowTexture = MakeNorseFrame(
                new Color(0.19f, 0.145f, 0.11f, 1f),
                new Color(0.105f, 0.072f, 0.052f, 1f),
                false);

            // Each style is a copy, so the shared GUI.skin styles stay unchanged. A border of 16
            // on each side sets how much of the frame's edge GUIStyle keeps unstretched.
            windowStyle = new GUIStyle(GUI.skin.window);
            windowStyle.border = new RectOffset(16, 16, 16, 16);
            SetOpaqueBackgroundStates(windowStyle, ornateWindowTexture, ornateWindowTexture);
            windowStyle.normal.textColor = new Color(0.96f, 0.87f, 0.69f);
            windowStyle.font = boldFont;
            // Font sizes scale with the clamped factor, so a 24 pt heading at scale 1.2 becomes
            // RoundToInt(28.8) = 29.
            windowStyle.fontSize = Mathf.RoundToInt(14 * scale);
            windowStyle.alignment = TextAnchor.UpperCenter;
            windowStyle.padding = new RectOffset(12, 12, 27, 12);

            boxStyle = new GUIStyle(GUI.skin.box);
            SetOpaqueBackgroundStates(boxStyle, panelTexture, panelTexture);
            boxStyle.normal.textColor = new Color(0.91f, 0.83f, 0.69f);
            boxStyle.padding = new RectOffset(18, 18, 15, 15);

            // Derived styles copy boxStyle or tabStyle, so boxStyle must be built before them.
            menuPanelStyle = new GUIStyle(boxStyle);
            SetOpaqueBackgroundStates(menuPanelStyle, menuTexture, menuTexture);
            menuPanelStyle.padding = new RectOffset(10, 10, 10, 10);

            cardStyle = new GUIStyle(boxStyle);
            cardStyle.margin = new RectOffset(0, 0, 4, 10);
            cardStyle.padding = new RectOffset(13, 13, 12, 12);

            headingStyle = new GUIStyle(GUI.skin.label);
            headingStyle.font = boldFont;
            headingStyle.fontSize = Mathf.RoundToInt(24 * scale);
            headingStyle.fontStyle = FontStyle.Bold;
            headingStyle.normal.textColor = new Color(1f, 0.64f, 0.20f);
            headingStyle.wordWrap = true;

            groupTitleStyle = new GUIStyle(headingStyle);
            groupTitleStyle.fontSize = Mathf.RoundToInt(17 * scale);
            groupTitleStyle.normal.textColor = new Color(0.98f, 0.72f, 0.34f);
            groupTitleStyle.margin = new RectOffset(0, 0, 6, 8);

            detailStyle = new GUIStyle(GUI.skin.label);
            detailStyle.font = font;
            detailStyle.wordWrap = true;
            detailStyle.fontSize = Mathf.RoundToInt(16 * scale);
            detailStyle.normal.textColor = new Color(0.93f, 0.83f, 0.69f);
            detailStyle.richText = true;

            titleStyle = new GUIStyle(detailStyle);
            titleStyle.font = boldFont;
            titleStyle.fontSize = Mathf.RoundToInt(17 * scale);
            titleStyle.normal.textColor = new Color(1f, 0.90f, 0.75f);

            subtleStyle = new GUIStyle(detailStyle);
            subtleStyle.fontSize = Mathf.RoundToInt(13 * scale);
            subtleStyle.normal.textColor = new Color(0.70f, 0.63f, 0.52f);

            tabStyle = new GUIStyle(GUI.skin.button);
            tabStyle.font = boldFont;
            tabStyle.fontSize = Mathf.RoundToInt(16 * scale);
            SetOpaqueBackgroundStates(tabStyle, buttonTexture, activeTexture);
            tabStyle.normal.textColor = new Color(0.92f, 0.85f, 0.72f);
            tabStyle.hover.textColor = Color.white;
            tabStyle.padding = new RectOffset(9, 9, 7, 7);

            // The active tab shows the highlight texture in every state, so the selected tab looks
            // the same whether or not it is hovered.
            activeTabStyle = new GUIStyle(tabStyle);
            SetOpaqueBackgroundStates(activeTabStyle, activeTexture, activeTexture);
            activeTabStyle.normal.textColor = new Color(1f, 0.83f, 0.55f);

            actionButtonStyle = new GUIStyle(tabStyle);
            SetOpaqueBackgroundStates(actionButtonStyle, buttonTexture, activeTexture);
            actionButtonStyle.fontSize = Mathf.RoundToInt(15 * scale);
        }
        /// <summary>
        /// Scrolling resets only on a real tab change, so clicking the current tab keeps the scroll
        /// position.
        /// </summary>
        private void ChangeTab(int index)
        {
            if (tab == index) return;
            tab = index;
            contentScroll = Vector2.zero;
        }
        private void DrawNavButton(string label, int index)
        {
            if (GUILayout.Button(label, tab == index ? activeTabStyle : tabStyle, GUILayout.Height(49f))) ChangeTab(index);
        }
        /// <summary>
        /// Draws the title, then a 2 px full-width rule: the white texture tinted by the temporary
        /// GUI.color, which is restored afterwards.
        /// </summary>
        private void DrawSection(string label)
        {
            GUILayout.Space(10f);
            GUILayout.Label(label, groupTitleStyle);
            Rect line = GUILayoutUtility.GetRect(1f, 2f, GUILayout.ExpandWidth(true));
            Color previous = GUI.color;
            GUI.color = new Color(0.58f, 0.40f, 0.22f, 0.75f);
            GUI.DrawTexture(line, Texture2D.whiteTexture);
            GUI.color = previous;
            GUILayout.Space(8f);
        }
        /// <summary>
        /// Closes the panel if permission to manage the pond is lost while it is open. It also
        /// points GUI.skin.button at actionButtonStyle so that tab buttons drawn without a style
        /// use it, and resets both at the end.
        /// </summary>
        private void DrawWindow(int id)
        {
            if (!CanManagePond())
            {
                SetPanelVisible(false);
                return;
            }
            Color previous = GUI.backgroundColor;
            GUIStyle previousButtonStyle = GUI.skin.button;
            GUI.skin.button = actionButtonStyle;
            GUI.backgroundColor = Color.white;
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(menuPanelStyle, GUILayout.Width(236f), GUILayout.ExpandHeight(true));
            GUILayout.Label("POND MANAGER", headingStyle);
            GUILayout.Label(pondId.Value, subtleStyle);
            GUILayout.Space(18f);
            DrawNavButton("Overview", 0);
            DrawNavButton("Pond boundary", 1);
            DrawNavButton("Fish population", 2);
            DrawNavButton("Food & breeding", 3);
            DrawNavButton("Settings & diagnostics", 4);
            GUILayout.FlexibleSpace();
            GUILayout.Label(isServer ? "LOCAL HOST" : "DEDICATED SERVER", subtleStyle);
            GUILayout.Label("Version 2.2.2", subtleStyle);
            GUILayout.EndVertical();
            GUILayout.Space(10f);
            GUILayout.BeginVertical(boxStyle, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
            contentScroll = GUILayout.BeginScrollView(contentScroll, false, true, GUILayout.ExpandHeight(true));
            // Tabs 0–3 pick their own drawers, and any other index shows the diagnostics tab.
            if (tab == 0) DrawOverview(); else if (tab == 1) DrawZoneTab(); else if (tab == 2) DrawPopulation(); else if (tab == 3) DrawFeedTab(); else DrawDiagnosticsTab();
            GUILayout.Space(14f);
            GUILayout.EndScrollView();
            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Refresh from server", actionButtonStyle, GUILayout.Height(45f))) Refresh();
            if (GUILayout.Button("Close  [F7]", actionButtonStyle, GUILayout.Width(145f), GUILayout.Height(45f))) SetPanelVisible(false);
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            GUI.backgroundColor = previous;
            GUI.skin.button = previousButtonStyle;
            // DragWindow comes last so controls drawn earlier get their clicks first; only the top
            // 25 px strip drags the window.
            GUI.DragWindow(new Rect(0, 0, window.width, 25));
        }

        /// <summary>
        /// Each toggle flips its config entry and saves it at once, so the change persists without
        /// a separate save step.
        /// </summary>
        private void DrawDiagnosticsTab()
        {
            GUILayout.Label("Diagnostics and interface", headingStyle);
            if (GUILayout.Button("Nearby pond HUD: " + (showPondHud.Value ? "ON" : "OFF"), GUILayout.Height(42f))) { showPondHud.Value = !showPondHud.Value; Config.Save(); }
            if (GUILayout.Button("Pond notifications: " + (showPopulationToasts.Value ? "ON" : "OFF"), GUILayout.Height(42f))) { showPopulationToasts.Value = !showPopulationToasts.Value; Config.Save(); }
            GUILayout.Label("Notifications report loaded fish entering or leaving the pond. They do not claim a verified catch when a fish simply unloads.", detailStyle);
            GUILayout.Label("F7 window scale: " + uiScale.Value.ToString("F1", CultureInfo.InvariantCulture) + "x", titleStyle);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Smaller (-0.1)", GUILayout.Height(42f))) ChangePanelScale(-0.1f);
            if (GUILayout.Button("Larger (+0.1)", GUILayout.Height(42f))) ChangePanelScale(0.1f);
            GUILayout.EndHorizontal();
            // Reset sets the scale to exactly 1 instead of adding to the current value.
            if (GUILayout.Button("Reset interface scale", GUILayout.Height(42f))) ChangePanelScale(1f, true);

            GUILayout.Space(14f);
            DrawSection("WORLD AND SERVER");
            GUILayout.Label("Authority: " + (isServer ? "Local host/server" : "Remote read-only player") + " | Networking: " + (registered ? "Connected" : "Not registered"), detailStyle);
            GUILayout.Label("Pond: " + pondId.Value + " | Boundary: " + (zoneEnabled.Value ? "enabled" : "disabled"), detailStyle);
            GUILayout.Label("World storage: " + (string.IsNullOrEmpty(currentWorldKey) ? "unknown on this client" : currentWorldKey), detailStyle);
            // The host shows its zone persistence status, and a client shows either the corner
            // count it received or that it is still waiting.
            GUILayout.Label(isServer ? zonePersistenceStatus : (hudZoneKnown ? "Dedicated server zone received (" + hudVertices.Count + " polygon corners)." : "Awaiting dedicated server zone snapshot: " + status), detailStyle);

            GUILayout.Space(12f);
            DrawSection("POPULATION HEALTH");
            GUILayout.Label("Observed physical fish: " + PhysicalTotal() + " | Currently present registered: " + presentRegisteredFish.Count, detailStyle);
            GUILayout.Label("Historical network IDs: " + registeredFish.Count + " | Pond-origin fish currently loaded: " + ownedFishPresent, detailStyle);
            GUILayout.Label("Activated species: " + activatedBreeders.Count + " | Feed: " + (serverPond == null ? "server snapshot only" : serverPond.Feed.ToString(CultureInfo.InvariantCulture)), detailStyle);
            GUILayout.Label("A temporary missing fish is not treated as a confirmed catch.", subtleStyle);

            GUILayout.Space(12f);
            DrawSection("MULTIPLAYER SAFETY");
            GUILayout.Label("Pond fishing and pickup use short-lived server-issued permits. Other mods and modified clients must be tested separately.", detailStyle);
            // On clients, shows how many seconds have passed since the last snapshot, or "never"
            // while the timestamp is negative.
            if (!isServer) GUILayout.Label("Snapshot: " + status + " | Last response: " + (lastSnapshotReceivedAt >= 0f ? (Time.unscaledTime - lastSnapshotReceivedAt).ToString("F1", CultureInfo.InvariantCulture) + "s ago" : "never") + " | HUD polygon corners: " + hudVertices.Count + " | Observed species: " + hudCounts.Count, detailStyle);

            // The export button appears only on the server, and only when technical diagnostics
            // are turned on.
            if (isServer && showTechnicalDiagnostics.Value)
            {
                GUILayout.Space(12f);
                if (GUILayout.Button("Export pond diagnostic report", GUILayout.Height(42f))) ExportDiagnostics();
                GUILayout.Label(diagnosticStatus, detailStyle);
            }
        }

        /// <summary>
        /// Adds up all per-species physical counts, giving 0 when there are none.
        /// </summary>
        private int PhysicalTotal()
        {
            int total = 0;
            foreach (int value in physicalCounts.Values) total += value;
            return total;
        }

        /// <summary>
        /// The new scale is clamped, so 1.35 + 0.1 gives 1.4. The generated textures are then
        /// destroyed and boxStyle is cleared, which makes the next EnsureStyles call rebuild them
        /// at the new size.
        /// </summary>
        private void ChangePanelScale(float amount, bool absolute = false)
        {
            uiScale.Value = Mathf.Clamp(absolute ? amount : uiScale.Value + amount, 0.8f, 1.4f);
            Config.Save();
            if (backgroundTexture != null) Destroy(backgroundTexture);
            if (panelTexture != null) Destroy(panelTexture);
            if (menuTexture != null) Destroy(menuTexture);
            if (buttonTexture != null) Destroy(buttonTexture);
            if (activeTexture != null) Destroy(activeTexture);
            if (ornateWindowTexture != null) Destroy(ornateWindowTexture);
            ornateWindowTexture = null;
            backgroundTexture = panelTexture = menuTexture = buttonTexture = activeTexture = null;
            boxStyle = null;
        }
        /// <summary>
        /// Server only, and only with a known world key and pond. It overwrites Diagnostics.txt in
        /// the world's folder under the BepInEx config path, and any exception ends up in
        /// diagnosticStatus and a warning log entry.
        /// </summary>
        private void ExportDiagnostics()
        {
            if (!isServer || string.IsNullOrEmpty(currentWorldKey) || serverPond == null) return;
            try
            {
                string folder = Path.Combine(Paths.ConfigPath, "TALLAVIA_FishFarming_Worlds", currentWorldKey);
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, "Diagnostics.txt");
                List<string> lines = new List<string>{
                    "LanvaZa 1.0.0 - local diagnostic snapshot",
                    "Timestamp UTC: " + DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                    "Pond: " + pondId.Value,
                    FormatZone(),
                    FormatSnapshot(serverPond),
                    FormatObserved(),
                    FormatRegistered(),
                    "Activated species: " + string.Join(",", activatedBreeders),
                    "Fish origin loaded: " + ownedFishPresent,
                    "Release state: " + offspringStatus,
                    "Feed state: " + feedStatus
                };
                // WriteAllLines replaces any earlier report, so only the latest snapshot is kept.
                File.WriteAllLines(path, lines);
                diagnosticStatus = "Saved diagnostic snapshot: " + path;
                Logger.LogInfo(diagnosticStatus);
            }
            catch (Exception ex) { diagnosticStatus = "Diagnostic export failed: " + ex.Message; Logger.LogWarning(ex); }
        }
    }
}
