/*
 * Lets a player press a configurable key to drop a marker where the crosshair or mouse points. The
 * marker is shown locally and its position and label are sent to the other players, who show it
 * under the sender's name. Update detects the press, raycasts for a target, snaps it to a nearby
 * interactable, then stores and sends the marker; OnRemotePing parses incoming payloads into the
 * same Markers dictionary. Draw, run during GUI repaint, projects each marker to the screen, pins
 * off-screen ones to the edge and removes those past their lifetime. Init must run first so the
 * key binding and message handler exist.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Assets.Scripts.Actors.Player;
using BepInEx.Configuration;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Megabonk.BonkWithFriends.UI.Chat;
using Steamworks;
using UnityEngine;

namespace BonkWithFriends.Fixes
{
    // World ping: while aiming at something, press a key and every player sees a marker on
    // that spot, fading out after a few seconds. The spot snaps to the interactable under the
    // crosshair when there is one within reach, so the marker sits on the interactable, not
    // loose on the ground.
    internal static class Ping
    {
        /// <summary>
        /// Markers live 8 seconds; Draw keeps them fully opaque until 7 seconds and fades them over
        /// the last second, e.g. at 7.5 seconds alpha is 0.5.
        /// </summary>
        private const float Lifetime = 8f;
        /// <summary>
        /// Minimum gap between two local pings, on unscaled time so it still counts while the game
        /// is paused or slowed.
        /// </summary>
        private const float Cooldown = 0.4f;
        /// <summary>
        /// Raycast reach in world units; nothing further away can be pinged.
        /// </summary>
        private const float MaxDistance = 400f;
        /// <summary>
        /// Radius around the hit point searched for an interactable to snap to.
        /// </summary>
        private const float InteractableRadius = 3f;

        /// <summary>
        /// One player's current marker; Owner is the Steam ID it is keyed by in Markers.
        /// </summary>
        internal sealed class Marker
        {
            internal ulong Owner;
            internal string OwnerName;
            internal string Label;
            internal Vector3 Position;
            internal float CreatedAt;
            internal Color Color;
        }

        // Bright, saturated player accents so overlapping pings stay easy to tell apart.
        private static readonly Color[] Palette =
        {
            new(1f, 0.82f, 0.25f),
            new(0.35f, 0.85f, 1f),
            new(1f, 0.45f, 0.75f),
            new(0.55f, 1f, 0.45f),
            new(1f, 0.6f, 0.30f),
            new(0.75f, 0.6f, 1f),
        };

        /// <summary>
        /// Matches rich-text tags such as &lt;b&gt; and bracketed text such as [E], which Describe
        /// removes from labels.
        /// </summary>
        private static readonly Regex Tags = new(@"<[^>]+>|\[[^\]]*\]", RegexOptions.Compiled);
        /// <summary>
        /// Private chat field read by reflection in IsChatOpen; if it is not found the chat counts
        /// as closed.
        /// </summary>
        private static readonly FieldInfo ChatInputActive = AccessTools.Field(typeof(ChatWindowUi), "_isInputActive");

        /// <summary>
        /// Keyed by Steam ID, so each player has at most one marker and a new ping replaces that
        /// player's previous one.
        /// </summary>
        internal static readonly Dictionary<ulong, Marker> Markers = new();
        private static ConfigEntry<KeyCode> _key;
        /// <summary>
        /// Starts at -10 so the first press passes the cooldown even right after startup.
        /// </summary>
        private static float _lastPingAt = -10f;
        /// <summary>
        /// Created lazily inside Draw, because GUI.skin may only be used during OnGUI.
        /// </summary>
        private static GUIStyle _style;

        internal static void Init(ConfigFile config)
        {
            // Middle mouse by default; setting the key to None disables pinging in Update.
            _key = config.Bind("Ping", "PingKey", KeyCode.Mouse2, "Key that marks the spot under the crosshair for all players.");
            Net.On("ping", OnRemotePing);
        }

        internal static void Update()
        {
            if (!Bwf.InLobby || _key == null || _key.Value == KeyCode.None) return;
            if (!Input.GetKeyDown(_key.Value)) return;
            // Presses during the cooldown or while the chat input is active are ignored, so typing
            // does not place pings.
            if (Time.unscaledTime - _lastPingAt < Cooldown || IsChatOpen()) return;

            Camera camera = Camera.main;
            if (camera == null || !TryFindTarget(camera, out Vector3 point, out string label)) return;

            // The cooldown only restarts when a target was found, so a miss can be retried at
            // once.
            _lastPingAt = Time.unscaledTime;
            // The local marker is shown directly rather than waiting for the network.
            Show(Net.LocalSteamId, SteamFriends.GetPersonaName(), point, label);
            // Payload is x|y|z|label; coordinates use the round-trip format with invariant culture
            // so every client parses the same floats, and any | in the label becomes / so it
            // cannot add fields.
            Net.Send("ping", string.Join("|",
                point.x.ToString("R", CultureInfo.InvariantCulture),
                point.y.ToString("R", CultureInfo.InvariantCulture),
                point.z.ToString("R", CultureInfo.InvariantCulture),
                (label ?? string.Empty).Replace('|', '/')));
        }

        /// <summary>
        /// Drops payloads with fewer than four fields or unparsable coordinates; fields after the
        /// fourth are ignored, and an empty label field leaves the marker unlabelled.
        /// </summary>
        private static void OnRemotePing(ulong sender, string payload)
        {
            string[] parts = payload.Split('|');
            if (parts.Length < 4
                || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                return;

            Show(sender, SteamFriends.GetFriendPersonaName(new CSteamID(sender)), new Vector3(x, y, z), parts[3]);
        }

        /// <summary>
        /// Replaces the owner's marker and stamps it with the current time. The color is the owner
        /// ID modulo six, e.g. an owner value of 13 gives 13 % 6 = 1, the light blue entry; an
        /// empty name shows as ?.
        /// </summary>
        private static void Show(ulong owner, string ownerName, Vector3 position, string label)
        {
            Markers[owner] = new Marker
            {
                Owner = owner,
                OwnerName = string.IsNullOrEmpty(ownerName) ? "?" : ownerName,
                Label = string.IsNullOrEmpty(label) ? null : label,
                Position = position,
                CreatedAt = Time.unscaledTime,
                Color = Palette[(int)(owner % (ulong)Palette.Length)],
            };
        }

        // When the cursor is free the point comes from the mouse; while the cursor is locked
        // the view center is used.
        private static bool TryFindTarget(Camera camera, out Vector3 point, out string label)
        {
            point = default;
            label = null;
            Ray ray = Cursor.lockState == CursorLockMode.Locked
                ? camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f))
                : camera.ScreenPointToRay(Input.mousePosition);
            // Root of the local player, used to skip hits on its own colliders; null when there is
            // no player, so no hit is skipped.
            Transform self = MyPlayer.Instance != null ? MyPlayer.Instance.transform.root : null;

            // RaycastAll checks every layer, ignores trigger colliders and returns hits in no
            // guaranteed order, so the loop picks the closest one itself.
            Il2CppStructArray<RaycastHit> hits = Physics.RaycastAll(ray, MaxDistance, ~0, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            bool have = false;
            foreach (RaycastHit hit in hits)
            {
                if (hit.distance >= nearest) continue;
                if (self != null && hit.collider.transform.root == self) continue;  // our own player
                nearest = hit.distance;
                point = hit.point;
                have = true;
            }

            // When the ray hit nothing but the own player, no ping is made.
            if (!have) return false;

            // Snapping to the nearest interactable places the marker on what will be used.
            BaseInteractable interactable = FindInteractable(point);
            if (interactable != null)
            {
                point = interactable.transform.position;
                label = Describe(interactable);
            }
            return true;
        }

        private static BaseInteractable FindInteractable(Vector3 point)
        {
            BaseInteractable best = null;
            float bestDistanceSqr = float.MaxValue;
            // Trigger colliders count here, unlike in the raycast, and GetComponentInParent lets a
            // child collider stand for its interactable; inactive or disabled interactables are
            // skipped.
            foreach (Collider collider in Physics.OverlapSphere(point, InteractableRadius, ~0, QueryTriggerInteraction.Collide))
            {
                BaseInteractable candidate = collider.GetComponentInParent<BaseInteractable>();
                if (candidate == null || !candidate.isActiveAndEnabled) continue;

                // Distance is measured from the interactable's transform rather than its collider,
                // compared squared to avoid square roots.
                float sqr = (candidate.transform.position - point).sqrMagnitude;
                if (sqr >= bestDistanceSqr) continue;
                bestDistanceSqr = sqr;
                best = candidate;
            }
            return best;
        }

        // Uses the game's interaction prompt, falling back to the object's name.
        private static string Describe(BaseInteractable interactable)
        {
            string text = null;
            // A failing prompt lookup is swallowed and treated like an empty one.
            try { text = interactable.GetInteractString(); } catch (Exception) { }

            if (string.IsNullOrWhiteSpace(text))
                text = interactable.gameObject.name.Replace("(Clone)", string.Empty);

            // Strips rich-text tags and bracketed key labels; labels are at most 40 characters.
            text = Tags.Replace(text, string.Empty).Trim();
            // Example: "<b>Open</b> [E]" becomes "Open"; longer text is cut to its first 40
            // characters.
            return text.Length <= 40 ? text : text.Substring(0, 40);
        }

        private static bool IsChatOpen()
        {
            ChatWindowUi chat = ChatWindowUi.Instance;
            return chat != null && ChatInputActive != null && (bool)ChatInputActive.GetValue(chat);
        }

        internal static void Draw()
        {
            // OnGUI runs several times per frame, so drawing happens only on the Repaint event.
            if (Markers.Count == 0 || Event.current.type != EventType.Repaint) return;
            Camera camera = Camera.main;
            if (camera == null) return;

            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, fontSize = 15, richText = false };
            }

            // Expired owners are collected and removed after the loop because the dictionary
            // cannot change while it is enumerated.
            List<ulong> expired = null;
            foreach (Marker marker in Markers.Values)
            {
                float age = Time.unscaledTime - marker.CreatedAt;
                if (age > Lifetime)
                {
                    (expired ??= new List<ulong>()).Add(marker.Owner);
                    continue;
                }
                DrawMarker(camera, marker, Mathf.Clamp01(Lifetime - age));
            }

            if (expired != null)
                foreach (ulong owner in expired) Markers.Remove(owner);
        }

        private static void DrawMarker(Camera camera, Marker marker, float alpha)
        {
            // The marker is projected 1.5 units above its point so it floats over the target.
            Vector3 screen = camera.WorldToScreenPoint(marker.Position + Vector3.up * 1.5f);

            // Points behind the camera project inverted; mirror them so the off-screen
            // indicator points the right way.
            bool behind = screen.z < 0f;
            // GUI coordinates start at the top left while screen coordinates start at the bottom
            // left, so y is flipped.
            float x = screen.x, y = Screen.height - screen.y;
            if (behind) { x = Screen.width - x; y = Screen.height - y; }

            // Anything within 40 pixels of an edge counts as off screen and is pinned to that
            // margin.
            bool offScreen = behind || x < 40f || x > Screen.width - 40f || y < 40f || y > Screen.height - 40f;
            if (offScreen)
            {
                Vector2 center = new Vector2(Screen.width / 2f, Screen.height / 2f);
                Vector2 delta = new Vector2(x, y) - center;
                // A point straight behind lands near the center with no usable direction, so it is
                // sent to the bottom edge (GUI y grows downward).
                if (behind && delta.sqrMagnitude < 1f) delta = Vector2.up;
                // Scales the offset from the center so it just reaches the 40-pixel margin on the
                // tighter axis; on 1920×1080 an offset of (1920, 100) gives min(920/1920, 500/100)
                // ≈ 0.48, placing the arrow near (1880, 588). The 0.001 floors avoid dividing by
                // zero.
                float scale = Mathf.Min((center.x - 40f) / Mathf.Max(Mathf.Abs(delta.x), 0.001f),
                    (center.y - 40f) / Mathf.Max(Mathf.Abs(delta.y), 0.001f));
                x = center.x + delta.x * scale;
                y = center.y + delta.y * scale;
            }

            // Icon size pulses between 0.85 and 1.15 times its base of 22.
            float bob = 1f + 0.15f * Mathf.Sin(Time.unscaledTime * 8f);
            // Distance in world units from the local player, shown rounded to whole numbers; 0
            // when there is no local player.
            float distance = MyPlayer.Instance != null ? Vector3.Distance(MyPlayer.Instance.transform.position, marker.Position) : 0f;
            string head = marker.Label != null ? marker.OwnerName + ": " + marker.Label : marker.OwnerName;
            string foot = $"{distance:0} m";

            Color color = marker.Color;
            color.a = alpha;
            // Off-screen markers draw ▼ instead of ◆; the name and distance lines sit below the
            // icon in 320-pixel boxes so long labels stay centered.
            DrawShadowed(new Rect(x - 20f, y - 28f, 40f, 30f), offScreen ? "▼" : "◆", color, 22f * bob);
            DrawShadowed(new Rect(x - 160f, y - 2f, 320f, 22f), head, color, 15f);
            DrawShadowed(new Rect(x - 160f, y + 16f, 320f, 20f), foot, new Color(1f, 1f, 1f, alpha * 0.85f), 13f);
        }

        private static void DrawShadowed(Rect rect, string text, Color color, float size)
        {
            // The shared style's font size is set on every call, since markers use several sizes.
            _style.fontSize = Mathf.RoundToInt(size);
            Color restore = GUI.color;
            // A black copy offset by 1.5 pixels at 80% of the text's alpha forms the shadow;
            // GUI.color is restored afterwards so later GUI drawing is unaffected.
            GUI.color = new Color(0f, 0f, 0f, color.a * 0.8f);
            GUI.Label(new Rect(rect.x + 1.5f, rect.y + 1.5f, rect.width, rect.height), text, _style);
            GUI.color = color;
            GUI.Label(rect, text, _style);
            GUI.color = restore;
        }
    }
}
