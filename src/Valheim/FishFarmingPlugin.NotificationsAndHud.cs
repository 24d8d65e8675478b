/*
 * Turns per-species fish counts into HUD state and pond toasts, and draws the pond panel, the pond
 * boundary line and the breeding breakdown. OnNewAuthoritativeCounts refreshes the HUD snapshot
 * and holds each count change until it stays steady before it queues a message. DrainPondMessages
 * then shows queued messages at most once per second, and pauses while a reserve-denied notice
 * from NotifyReserveDenied holds priority. DrawPondHud places itself under the minimap using
 * TryGetMinimapBottom and builds its styles once through EnsureHudStyles.
 * UpdatePondBoundaryOutline creates its LineRenderer on first need and rewrites points only when
 * the shape key changes; DestroyPondBoundaryOutline clears that cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Tallavia.FishFarming.Core;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Tallavia.FishFarming.Valheim
{
    public sealed partial class FishFarmingPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Each peer copies the counts into hudCounts and runs the change check. Example with a 1 s
        /// window: last notified 4, then 6 arrives at t=10 and is marked pending. At t=10.5 the
        /// count is still 6, so it keeps waiting. At t=11.1 it reports "+2 | 6 in pond". If the
        /// count goes 6 then 5 inside the window, the wait starts over.
        /// </summary>
        private void OnNewAuthoritativeCounts(Dictionary<string, int> counts)
        {
            // On the server, the HUD mirror fields are filled straight from configuration and the
            // live pond.
            if (isServer)
            {
                hudZoneKnown = zoneEnabled.Value;
                hudZoneCenter = new Vector3(zoneX.Value, zoneY.Value, zoneZ.Value);
                // The radius is kept between 2 and 100, so a setting of 150 becomes 100. The
                // height is at least 1.
                hudZoneRadius = Mathf.Clamp(zoneRadius.Value, 2f, 100f);
                hudZoneHeight = Mathf.Max(1f, zoneHeight.Value);
                // The list is cleared before refilling so that vertices no longer in pondVertices
                // do not remain.
                hudVertices.Clear();
                hudVertices.AddRange(pondVertices);
                // The breeding set is rebuilt on every batch, and stays empty when there is no
                // server pond.
                hudBreedingSpecies.Clear();
                if (serverPond != null)
                {
                    Dictionary<string, int> adults = LiveBreederAdults();
                    // Only species in activatedBreeders are tested. An adult count with no entry
                    // becomes 0. stock is left null when the pond has no entry for that species.
                    foreach (string species in activatedBreeders)
                    {
                        int adultCount;
                        if (!adults.TryGetValue(species, out adultCount))
                        {
                            adultCount = 0;
                        }
                        SpeciesStock stock;
                        serverPond.Species.TryGetValue(species, out stock);
                        if (IsHudBreedingActive(adultCount, serverPond.Feed, stock))
                        {
                            hudBreedingSpecies.Add(species);
                        }
                    }
                }
            }
            // hudCounts is replaced as a whole, so a species missing from this batch drops off the
            // HUD.
            hudCounts.Clear();
            foreach (KeyValuePair<string, int> pair in counts)
            {
                hudCounts[pair.Key] = pair.Value;
            }

            // This joins species already announced with species in the batch. A species that
            // vanished from counts still gets checked, reads as 0 and is reported as a drop.
            HashSet<string> speciesToCheck = new HashSet<string>(lastNotifiedCounts.Keys, StringComparer.Ordinal);
            foreach (string key in counts.Keys)
            {
                speciesToCheck.Add(key);
            }
            // Unscaled time keeps the stability window independent of the game's time scale.
            float now = Time.unscaledTime;
            // The first batch becomes the baseline silently, and any pending changes are dropped.
            if (!populationBaselineReady)
            {
                // Do not announce the already-stored state after a restart/zone spawn.
                lastNotifiedCounts.Clear();
                foreach (KeyValuePair<string, int> baseline in counts)
                {
                    lastNotifiedCounts[baseline.Key] = baseline.Value;
                }
                populationBaselineReady = true;
                changePendingSince.Clear();
                changePendingCounts.Clear();
                return;
            }
            foreach (string species in speciesToCheck)
            {
                int lastNotifiedCount;
                lastNotifiedCounts.TryGetValue(species, out lastNotifiedCount);
                int currentCount;
                counts.TryGetValue(species, out currentCount);
                // The count is back at what was last announced, so any pending change is
                // cancelled.
                if (currentCount == lastNotifiedCount)
                {
                    changePendingSince.Remove(species);
                    changePendingCounts.Remove(species);
                    continue;
                }

                int pendingCount;
                // A first change, or a count that differs from the pending one, restarts the
                // window at now.
                if (!changePendingCounts.TryGetValue(species, out pendingCount) || pendingCount != currentCount)
                {
                    // Start a stability window for each changed count. This
                    // suppresses brief reproduction/starvation in-out spikes.
                    changePendingCounts[species] = currentCount;
                    changePendingSince[species] = now;
                    continue;
                }

                float pendingSince;
                changePendingSince.TryGetValue(species, out pendingSince);
                // The window comes from configuration, kept between 0.25 and 5 seconds.
                float stabilityWindow = Mathf.Clamp(noticeStabilitySeconds.Value, 0.25f, 5f);
                if (now - pendingSince < stabilityWindow)
                {
                    continue;
                }

                // The toast appears only when toasts are on and the player is near the pond.
                // Otherwise the count is still adopted silently below, so later updates compare
                // against it.
                if (showPopulationToasts.Value && IsPlayerNearPond())
                {
                    // For 3 after 5, delta is -2. ToString already adds the minus sign, and only
                    // positive deltas get an explicit plus.
                    int delta = currentCount - lastNotifiedCount;
                    QueuePondMessage(SpeciesName(species) + " " + (delta > 0 ? "+" : "") + delta.ToString() +
                        " | " + currentCount.ToString() + " in pond");
                }
                // The count is recorded as announced whether or not a toast was shown.
                lastNotifiedCounts[species] = currentCount;
                changePendingSince.Remove(species);
                changePendingCounts.Remove(species);
            }
        }

        /// <summary>
        /// The queue holds at most 8 messages. Adding a ninth drops the oldest one first.
        /// </summary>
        private void QueuePondMessage(string message)
        {
            // Keep the most relevant current messages.
            if (pendingPondMessages.Count >= 8) pendingPondMessages.Dequeue();
            pendingPondMessages.Enqueue(message);
        }

        /// <summary>
        /// Shows at most one queued message per call, with at least one second between messages.
        /// </summary>
        private void DrainPondMessages()
        {
            if (Application.isBatchMode || pendingPondMessages.Count == 0) return;
            if (!IsPlayerNearPond() || !showPopulationToasts.Value)
            {
                // Discard queued spatial chatter when leaving/disabling, instead
                // of announcing stale changes hours later out of context.
                pendingPondMessages.Clear();
                return;
            }
            float now = Time.unscaledTime;
            // reserveMessagePriorityUntil lets a reserve-denied notice stay on screen for 2.5 s
            // before queued toasts resume.
            if (now < nextPondMessageAt || now < reserveMessagePriorityUntil) return;
            NotifyPlayer(pendingPondMessages.Dequeue(), true);
            nextPondMessageAt = now + 1f;
        }

        /// <summary>
        /// Does nothing in batch mode, without a local player, or before MessageHud exists. center
        /// picks the Center message slot instead of TopLeft.
        /// </summary>
        private void NotifyPlayer(string message, bool center)
        {
            if (Application.isBatchMode || Player.m_localPlayer == null || MessageHud.instance == null) return;
            MessageHud.instance.ShowMessage(center ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft, message, 0, null, false, true);
        }

        /// <summary>
        /// Rate-limited by messageCooldown, with at least 1 s between notices. It also sets the
        /// priority window that DrainPondMessages respects.
        /// </summary>
        private void NotifyReserveDenied(string species)
        {
            if (!IsPlayerNearPond() || !showPopulationToasts.Value) return;
            if (Time.unscaledTime - lastReserveNotice < Mathf.Max(1f, messageCooldown.Value)) return;
            lastReserveNotice = Time.unscaledTime;
            reserveMessagePriorityUntil = Time.unscaledTime + 2.5f;
            NotifyPlayer("Not enough fish left - " + SpeciesName(species), true);
        }

        /// <summary>
        /// Styles are created once, and a non-null hudBoxStyle marks them as built. GUI.skin is
        /// only valid during OnGUI, so this runs from the draw path.
        /// </summary>
        private void EnsureHudStyles()
        {
            if (hudBoxStyle != null) return;
            // A 1x1 texture filled with one translucent brown pixel.
            hudBackground = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            hudBackground.SetPixel(0, 0, new Color(0.16f, 0.135f, 0.105f, 0.94f));
            hudBackground.Apply();

            ornateHudTexture = MakeNorseFrame(new Color(0.25f, 0.19f, 0.135f, 1f),
                new Color(0.13f, 0.092f, 0.06f, 1f), true);
            hudBoxStyle = new GUIStyle(GUI.skin.box);
            // The 16-pixel border keeps the frame texture's edges from stretching when the box is
            // scaled.
            hudBoxStyle.border = new RectOffset(16, 16, 16, 16);
            SetOpaqueBackgroundStates(hudBoxStyle, ornateHudTexture, ornateHudTexture);
            hudBoxStyle.padding = new RectOffset(18, 18, 14, 14);

            hudHeadingStyle = new GUIStyle(GUI.skin.label);
            // The heading uses the window font when the skin has one, otherwise the label font.
            hudHeadingStyle.font = GUI.skin.window.font != null ? GUI.skin.window.font : GUI.skin.label.font;
            hudHeadingStyle.fontStyle = FontStyle.Bold;
            hudHeadingStyle.fontSize = 23;
            hudHeadingStyle.normal.textColor = new Color(0.98f, 0.78f, 0.45f);

            hudLineStyle = new GUIStyle(GUI.skin.label);
            hudLineStyle.font = GUI.skin.label.font;
            hudLineStyle.fontSize = 21;
            hudLineStyle.normal.textColor = new Color(0.95f, 0.90f, 0.77f);

            hudHintStyle = new GUIStyle(GUI.skin.label);
            hudHintStyle.font = GUI.skin.label.font;
            hudHintStyle.fontSize = 17;
            hudHintStyle.normal.textColor = new Color(0.77f, 0.70f, 0.57f);
        }

        /// <summary>
        /// On failure it returns false and leaves the defaults: right edge 22 px in from the screen
        /// edge, bottom at 240 px.
        /// </summary>
        private bool TryGetMinimapBottom(out float right, out float bottom)
        {
            right = Screen.width - 22f;
            bottom = 240f;
            if (Minimap.instance == null) return false;
            try
            {
                // The field is read by reflection with both public and non-public flags. The value
                // is accepted as a RectTransform, a GameObject or any Component carrying one.
                FieldInfo smallRoot = typeof(Minimap).GetField("m_smallRoot", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (smallRoot == null) return false;
                object rootObject = smallRoot.GetValue(Minimap.instance);
                RectTransform rect = rootObject as RectTransform;
                GameObject go = rootObject as GameObject;
                if (rect == null && go != null) rect = go.GetComponent<RectTransform>();
                Component component = rootObject as Component;
                if (rect == null && component != null) rect = component.GetComponent<RectTransform>();
                // A missing or inactive minimap root falls back to the defaults.
                if (rect == null || !rect.gameObject.activeInHierarchy) return false;

                Vector3[] corners = new Vector3[4];
                rect.GetWorldCorners(corners);
                Camera eventCamera = null;
                Canvas canvas = rect.GetComponentInParent<Canvas>();
                // Screen-space overlay canvases need a null camera for WorldToScreenPoint. Other
                // modes use the canvas camera.
                if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                    eventCamera = canvas.worldCamera;

                // Only the lowest screen y is needed for the bottom, because screen y grows
                // upward.
                float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue;
                foreach (Vector3 world in corners)
                {
                    Vector3 screen = RectTransformUtility.WorldToScreenPoint(eventCamera, world);
                    minX = Mathf.Min(minX, screen.x);
                    maxX = Mathf.Max(maxX, screen.x);
                    minY = Mathf.Min(minY, screen.y);
                }
                // Rejects rectangles with no width, lying entirely left of the screen, or below
                // its bottom edge.
                if (maxX <= minX || maxX < 0f || minY > Screen.height) return false;
                right = Mathf.Clamp(maxX, 20f, Screen.width - 10f);
                // Converts to GUI space. With a screen height of 1080 and minY 780, bottom is 300.
                bottom = Screen.height - minY; // OnGUI origin is top-left.
                return true;
            }
            catch (Exception)
            {
                // Any reflection or Unity error falls back to the defaults.
                return false;
            }
        }

        private void DestroyPondBoundaryOutline()
        {
            // Resetting the shape key and tick below makes the next update rebuild and reposition
            // at once.
            if (pondBoundaryObject != null) UnityEngine.Object.Destroy(pondBoundaryObject);
            if (pondBoundaryMaterial != null) UnityEngine.Object.Destroy(pondBoundaryMaterial);
            pondBoundaryObject = null;
            pondBoundaryLine = null;
            pondBoundaryMaterial = null;
            lastBoundaryVisualShape = "";
            nextBoundaryVisualTick = 0f;
        }

        private void UpdatePondBoundaryOutline()
        {
            if (Application.isBatchMode || showPondBoundary == null) return;
            // Runs at most four times a second.
            if (Time.unscaledTime < nextBoundaryVisualTick) return;
            nextBoundaryVisualTick = Time.unscaledTime + 0.25f;
            // A closed outline needs at least three vertices.
            bool shouldShow = showPondBoundary.Value && hudZoneKnown &&
                hudVertices.Count >= 3 && IsPlayerNearPond();
            if (!shouldShow)
            {
                if (pondBoundaryLine != null) pondBoundaryLine.enabled = false;
                return;
            }

            // The line is built lazily. If neither shader is found, nothing is created and the
            // next tick tries again.
            if (pondBoundaryLine == null)
            {
                Shader shader = Shader.Find("Sprites/Default");
                if (shader == null) shader = Shader.Find("Unlit/Color");
                if (shader == null) return;
                pondBoundaryMaterial = new Material(shader);
                pondBoundaryObject = new GameObject("TALLAVIA_PondBoundary_VisualOnly");
                pondBoundaryLine = pondBoundaryObject.AddComponent<LineRenderer>();
                pondBoundaryLine.useWorldSpace = true;
                pondBoundaryLine.loop = true; // last vertex connects back to the first.
                pondBoundaryLine.alignment = LineAlignment.View;
                pondBoundaryLine.numCapVertices = 2;
                pondBoundaryLine.numCornerVertices = 2;
                pondBoundaryLine.material = pondBoundaryMaterial;
                Color boundaryColor = new Color(1f, 0.72f, 0.29f, 0.92f);
                pondBoundaryLine.startColor = boundaryColor;
                pondBoundaryLine.endColor = boundaryColor;
                pondBoundaryLine.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                pondBoundaryLine.receiveShadows = false;
            }

            pondBoundaryLine.enabled = true;
            float width = Mathf.Clamp(boundaryLineWidth.Value, 0.05f, 0.4f);
            pondBoundaryLine.startWidth = width;
            pondBoundaryLine.endWidth = width;

            float waterY;
            // Falls back to the player's height when no water height is available.
            if (!TryGetWaterHeight(out waterY)) waterY = Player.m_localPlayer.transform.position.y;
            float worldY = waterY + Mathf.Clamp(boundaryLineHeight.Value, 0.05f, 1.2f);
            // The cache key combines vertex count, line height to two decimals and each vertex in
            // round-trip format. Positions are rewritten only when this key changes.
            string shape = hudVertices.Count.ToString(CultureInfo.InvariantCulture) + ":" +
                worldY.ToString("F2", CultureInfo.InvariantCulture) + ":" + string.Join(";",
                    hudVertices.ConvertAll(v => v.x.ToString("R", CultureInfo.InvariantCulture) + "," +
                        v.y.ToString("R", CultureInfo.InvariantCulture)).ToArray());
            if (shape == lastBoundaryVisualShape) return;
            lastBoundaryVisualShape = shape;
            pondBoundaryLine.positionCount = hudVertices.Count;
            for (int i = 0; i < hudVertices.Count; i++)
                pondBoundaryLine.SetPosition(i, new Vector3(hudVertices[i].x, worldY, hudVertices[i].y));
        }

        /// <summary>
        /// Example at scale 1 with 3 species: the box is 450 wide and 158 + 3×35 = 263 tall.
        /// </summary>
        private void DrawPondHud()
        {
            EnsureHudStyles();
            List<string> species = new List<string>(hudCounts.Keys);
            // Species are sorted by display name using ordinal comparison, not by key.
            species.Sort((a, b) => string.Compare(SpeciesName(a), SpeciesName(b), StringComparison.Ordinal));

            int total = 0;
            foreach (int count in hudCounts.Values) total += count;

            float scale = Mathf.Clamp(pondHudScale.Value, 0.8f, 1.5f);
            float width = 450f * scale;
            float lineH = 35f * scale;
            // Max(1, …) reserves a row for the "No fish observed" line.
            float height = (158f + Mathf.Max(1, species.Count) * 35f) * scale;
            float minimapRight;
            float minimapBottom;
            TryGetMinimapBottom(out minimapRight, out minimapBottom);
            // The box's right edge lines up with the minimap's right edge, kept at least 10 px
            // from both screen sides.
            float x = Mathf.Clamp(minimapRight - width, 10f, Mathf.Max(10f, Screen.width - width - 10f));
            // A negative gap counts as 0.
            float y = Mathf.Clamp(minimapBottom + Mathf.Max(0f, pondHudGap.Value), 10f,
                Mathf.Max(10f, Screen.height - height - 10f));
            GUI.Box(new Rect(x, y, width, height), GUIContent.none, hudBoxStyle);

            // The styles are shared across frames. Their sizes and alignments are saved here and
            // restored at the end, so scaling never stacks up.
            int savedHeadingSize = hudHeadingStyle.fontSize;
            int savedLineSize = hudLineStyle.fontSize;
            int savedHintSize = hudHintStyle.fontSize;
            hudHeadingStyle.fontSize = Mathf.RoundToInt(23f * scale);
            hudLineStyle.fontSize = Mathf.RoundToInt(21f * scale);
            hudHintStyle.fontSize = Mathf.RoundToInt(17f * scale);
            float pad = 19f * scale;
            float rx = x + width - pad;
            float countW = 135f * scale;
            TextAnchor oldH = hudHeadingStyle.alignment;
            TextAnchor oldL = hudLineStyle.alignment;
            TextAnchor oldHint = hudHintStyle.alignment;

            // The title takes 52% of the inner width, and the total is right-aligned in the rest.
            float titleColumnW = (width - pad * 2f) * 0.52f;
            hudHeadingStyle.alignment = TextAnchor.MiddleLeft;
            GUI.Label(new Rect(x + pad, y + 10f * scale, titleColumnW, 38f * scale), "FISH POND", hudHeadingStyle);
            hudHeadingStyle.alignment = TextAnchor.MiddleRight;
            Rect totalRect = new Rect(x + pad + titleColumnW, y + 10f * scale, width - pad * 2f - titleColumnW, 38f * scale);
            // Capacity comes from the server pond when it exists, otherwise from hudPondCapacity.
            // A value of 0 or less shows "--".
            string totalCapacityText = (isServer && serverPond != null ?
                serverPond.Capacity : hudPondCapacity) > 0
                ? (isServer && serverPond != null ? serverPond.Capacity : hudPondCapacity)
                    .ToString(CultureInfo.InvariantCulture)
                : "--";
            GUI.Label(totalRect, "TOTAL: " + total.ToString(CultureInfo.InvariantCulture) + "/" + totalCapacityText, hudHeadingStyle);

            // Read-only players remain informed without being shown management prompts.
            hudHintStyle.alignment = TextAnchor.MiddleLeft;
            // The F7 hint appears only when CanManagePond allows it.
            GUI.Label(new Rect(x + pad, y + 51f * scale, width - pad * 2f, 24f * scale),
                CanManagePond() ? pondId.Value + "    |    F7 to manage" : pondId.Value, hudHintStyle);

            float rowY = y + 88f * scale;
            foreach (string oneSpecies in species)
            {
                hudLineStyle.alignment = TextAnchor.MiddleLeft;
                string speciesAndPairLabel = SpeciesName(oneSpecies) +
                    (hudBreedingSpecies.Contains(oneSpecies) ? " (Breeding)" : "");
                // Do not let wrapped species names create a false
                // second row and push the capacity footer below the box.
                bool oldWrap = hudLineStyle.wordWrap;
                int oldLineFontSize = hudLineStyle.fontSize;
                hudLineStyle.wordWrap = false;
                float availableNameW = width - countW - pad * 2f;
                // The font shrinks one point at a time until the label fits or reaches max(13,
                // round(16×scale)). At scale 1 that means from 21 down to 16 at most.
                while (hudLineStyle.fontSize > Mathf.Max(13, Mathf.RoundToInt(16f * scale)) &&
                    hudLineStyle.CalcSize(new GUIContent(speciesAndPairLabel)).x > availableNameW)
                {
                    hudLineStyle.fontSize--;
                }
                GUI.Label(new Rect(x + pad, rowY, availableNameW, lineH), speciesAndPairLabel, hudLineStyle);
                hudLineStyle.wordWrap = oldWrap;
                hudLineStyle.fontSize = oldLineFontSize;
                hudLineStyle.alignment = TextAnchor.MiddleRight;
                Rect countRect = new Rect(rx - countW, rowY, countW, lineH);
                int count; hudCounts.TryGetValue(oneSpecies, out count);
                GUI.Label(countRect, count.ToString(CultureInfo.InvariantCulture), hudLineStyle);
                rowY += lineH;
            }
            if (species.Count == 0)
            {
                hudLineStyle.alignment = TextAnchor.MiddleLeft;
                GUI.Label(new Rect(x + pad, rowY, width - pad * 2f, lineH), "No fish observed", hudLineStyle);
                rowY += lineH;
            }

            rowY += 13f * scale;
            Color oldColor = GUI.color;
            // GUI.color tints the white texture into a 1-pixel separator line, then is restored.
            GUI.color = new Color(0.56f, 0.44f, 0.29f, 0.85f);
            GUI.DrawTexture(new Rect(x + pad, rowY, width - pad * 2f, 1f * scale), Texture2D.whiteTexture);
            GUI.color = oldColor;
            rowY += 15f * scale;
            // A negative feed shows "--". Feed 40 with capacity 100 shows "40/100", and capacity 0
            // or less shows "40/--".
            int feedValue = isServer && serverPond != null ? serverPond.Feed : hudFeed;
            int feedCapacity = isServer ? EffectiveFeedCapacity : hudFeedCapacity;
            string feedValueText = feedValue < 0 ? "--"
                : (feedCapacity > 0 ? feedValue.ToString(CultureInfo.InvariantCulture) + "/" + feedCapacity.ToString(CultureInfo.InvariantCulture)
                    : feedValue.ToString(CultureInfo.InvariantCulture) + "/--");
            hudLineStyle.alignment = TextAnchor.MiddleLeft;
            GUI.Label(new Rect(x + pad, rowY, width - countW - pad * 2f, lineH), "Pond food", hudLineStyle);
            hudLineStyle.alignment = TextAnchor.MiddleRight;
            GUI.Label(new Rect(rx - countW, rowY, countW, lineH), feedValueText, hudLineStyle);
            hudHeadingStyle.alignment = oldH; hudLineStyle.alignment = oldL; hudHintStyle.alignment = oldHint;
            hudHeadingStyle.fontSize = savedHeadingSize; hudLineStyle.fontSize = savedLineSize; hudHintStyle.fontSize = savedHintSize;
        }

        /// <summary>
        /// Uses GUILayout, so it must run inside a layout area. Example with 7 live adults: 1
        /// protected pair, (7-2)/2 = 2 additional, 3 active, 1 unpaired. With 1 adult: 0 protected,
        /// (1-2)/2 truncates to 0 additional, 1 unpaired.
        /// </summary>
        private void DrawBreedingBreakdown()
        {
            if (isServer && serverPond != null)
            {
                foreach (KeyValuePair<string, SpeciesStock> pair in serverPond.Species)
                {
                    // Only pond species listed in activatedBreeders get a row.
                    if (!activatedBreeders.Contains(pair.Key)) continue;
                    Dictionary<string, int> adults = LiveBreederAdults();
                    int liveAdults = adults.ContainsKey(pair.Key) ? adults[pair.Key] : 0;
                    int protectedPairs = liveAdults >= 2 ? 1 : 0;
                    int additional = Math.Max(0, (liveAdults - 2) / 2);
                    GUILayout.Label(SpeciesName(pair.Key) + "  |  " + protectedPairs + " protected + " +
                        additional + " additional = " + (protectedPairs + additional) + " active pairs  |  " +
                        (liveAdults % 2) + " unpaired", detailStyle);
                }
            }
            else
            {
                // Without a server pond, a fixed explanation is shown instead of counts.
                GUILayout.Label("Protected pair reproduces too. Additional pairs form automatically from every two extra adults.", detailStyle);
            }
        }
    }
}
