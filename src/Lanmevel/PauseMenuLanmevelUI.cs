/*
 * Adds a cloned menu button to the in-game pause menu that starts an immediate requeue, shows it
 * only for a client connected online without hosting, and compacts the vertical button list when
 * more than six buttons are active. InjectBeforeAwake clones the exit button and captures a
 * LayoutSnapshot of every button's original sizes. UpdateVisibility, run each frame, toggles the
 * button, picks up buttons added later and re-lays out the menu when the active count changes.
 * RefreshLabel and OnDimensionsChanged re-apply text and the left-edge margin. All of these share
 * the static button, label, margin and snapshot fields, and do nothing useful until injection has
 * run.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Lanmevel
{
    /// <summary>
    /// Pause Menu “找新比赛 / Find New Match” button. Game uses MainMenuButton + VerticalLayoutGroup; we clone the real Exit button.
    /// </summary>
    internal static class PauseMenuLanmevelUI
    {
        /// <summary>
        /// The clone gets this name and InjectBeforeAwake looks it up with Transform.Find, so a
        /// second call on the same container reuses the existing button instead of adding another.
        /// </summary>
        private const string ButtonObjectName = "Lanmevel Find New Match Button";
        /// <summary>
        /// Active-button count the unmodified layout is treated as fitting; at or below it the
        /// originals are restored, above it the list is compacted to the height six original
        /// buttons take.
        /// </summary>
        private const int VanillaMaxButtonCount = 6;
        /// <summary>
        /// Minimum distance, in root-canvas units, between the screen's left edge and the start of
        /// the injected label's text.
        /// </summary>
        private const float MinLeftScreenPadding = 20f;

        /// <summary>
        /// The injected clone, read by every entry point; null until injection succeeds and again
        /// after Cleanup.
        /// </summary>
        private static GameObject _buttonObject;
        private static TMP_Text _buttonLabel;
        /// <summary>
        /// Label margin captured before any safe-margin change; UpdateLabelSafeLeftMargin only
        /// raises the left component above it and keeps the other three, and _hasOrigLabelMargin
        /// records whether a capture exists.
        /// </summary>
        private static Vector4 _origLabelMargin;
        private static bool _hasOrigLabelMargin;

        /// <summary>
        /// Non-public game members looked up once by name through Harmony; each may be null if
        /// absent, and every use checks first and skips that step.
        /// </summary>
        private static readonly MethodInfo UpdateButtonOffsetsMethod = AccessTools.Method(typeof(PauseMenu), "UpdateButtonOffsets");
        private static readonly FieldInfo MainMenuButtonLocAdjustmentsField = AccessTools.Field(typeof(MainMenuButton), "locAdjustments");
        private static readonly FieldInfo MainMenuButtonDefaultWidthField = AccessTools.Field(typeof(MainMenuButton), "defaultWidth");
        private static readonly FieldInfo MainMenuButtonDefaultFontSizeField = AccessTools.Field(typeof(MainMenuButton), "defaultFontSize");
        private static readonly FieldInfo MainMenuButtonLabelField = AccessTools.Field(typeof(MainMenuButton), "label");
        private static readonly FieldInfo MainMenuButtonRectTransformField = AccessTools.Field(typeof(MainMenuButton), "rectTransform");
        private static readonly MethodInfo MainMenuButtonOnLocaleChangedMethod = AccessTools.Method(typeof(MainMenuButton), "OnLocaleChanged");
        /// <summary>
        /// fontSize field of the locAdjustments element type; stays null when locAdjustments is
        /// missing or not an array, which turns off per-locale font scaling.
        /// </summary>
        private static readonly FieldInfo LocAdjustmentFontSizeField = MainMenuButtonLocAdjustmentsField?.FieldType
            .GetElementType() is Type locAdjustmentType
                ? AccessTools.Field(locAdjustmentType, "fontSize")
                : null;
        /// <summary>
        /// Reused buffer for GetWorldCorners so the margin check, which runs each frame while the
        /// button shows, allocates no new array.
        /// </summary>
        private static readonly Vector3[] WorldCornersBuffer = new Vector3[4];
        /// <summary>
        /// Layout state of the one menu being tracked; replaced whenever a different PauseMenu
        /// instance is seen.
        /// </summary>
        private static LayoutSnapshot _snapshot;

        /// <summary>
        /// Per-button values captured the first time a button is seen, so compaction always scales
        /// from these rather than from already-compacted sizes, and restoring returns exactly to
        /// them.
        /// </summary>
        private sealed class ButtonOriginalMetrics
        {
            internal Button Button;
            internal RectTransform Rect;
            internal LayoutElement LayoutElement;
            internal MainMenuButton MmButton;
            internal TMP_Text Label;
            internal float OriginalHeight;
            /// <summary>
            /// -1 when the button has no LayoutElement; a value not above zero means the matching
            /// field is left alone on compact and restore.
            /// </summary>
            internal float OriginalPreferredHeight;
            internal float OriginalMinHeight;
            internal float OriginalFontSize;
            /// <summary>
            /// locAdjustments font sizes, index-aligned with that array; null when the array is
            /// empty or unreadable.
            /// </summary>
            internal float[] OriginalLocFontSizes;
        }

        /// <summary>
        /// Original container settings plus the metrics of every button found in the container,
        /// tied to one PauseMenu instance.
        /// </summary>
        private sealed class LayoutSnapshot
        {
            internal PauseMenu Menu;
            internal RectTransform ContainerRect;
            internal VerticalLayoutGroup LayoutGroup;
            internal float OriginalSpacing;
            internal int OriginalPaddingLeft;
            internal int OriginalPaddingRight;
            internal int OriginalPaddingTop;
            internal int OriginalPaddingBottom;
            internal float OriginalHorizontalOffset;
            /// <summary>
            /// Height of the first captured button with a positive preferred or rect height; zero
            /// means none was found, which keeps the native layout.
            /// </summary>
            internal float ReferenceButtonHeight;
            internal readonly List<ButtonOriginalMetrics> Buttons = new List<ButtonOriginalMetrics>();
            /// <summary>
            /// Active-button count at the last layout pass; -1 forces the next
            /// ApplyResponsiveLayout to run.
            /// </summary>
            internal int LastAppliedActiveCount = -1;
            /// <summary>
            /// Container child count at the last scan; a mismatch triggers a rescan for buttons
            /// added since.
            /// </summary>
            internal int LastContainerChildCount = -1;
        }

        /// <summary>Destroy injected button (plugin disabled).</summary>
        internal static void Cleanup()
        {
            // Unity's overloaded null check also treats an already-destroyed object as null, so a
            // button destroyed along with its menu is skipped.
            if (_buttonObject != null)
            {
                UnityEngine.Object.Destroy(_buttonObject);
                _buttonObject = null;
            }
            _buttonLabel = null;
            _hasOrigLabelMargin = false;
            // Dropping the snapshot makes the next injection or visibility pass capture fresh
            // originals from the menu it is given.
            _snapshot = null;
        }

        /// <summary>Re-applies visibility and layout for the last tracked Pause Menu.</summary>
        internal static void RefreshVisibilityIfActive()
        {
            // Uses the menu stored in the snapshot, so it does nothing before a snapshot exists or
            // after that menu has been destroyed.
            if (_snapshot != null && _snapshot.Menu != null)
            {
                UpdateVisibility(_snapshot.Menu);
            }
        }

        /// <summary>
        /// Re-runs only the left-margin check, since a resolution or window change can move the
        /// label relative to the screen edge; skipped while the button is hidden or absent.
        /// </summary>
        internal static void OnDimensionsChanged()
        {
            if (_buttonObject != null && _buttonObject.activeInHierarchy)
            {
                UpdateLabelSafeLeftMargin();
            }
        }

        /// <summary>
        /// Injects the "Find New Match" button into the Pause Menu by cloning its exit button.
        /// </summary>
        internal static void InjectBeforeAwake(PauseMenu pauseMenu)
        {
            // Does nothing while the plugin is disabled, so there is no button for the other entry
            // points to update.
            if (pauseMenu == null || !Plugin.Enabled.Value) return;

            // menuButtonContainer and exitGameButton must both be valid; otherwise give a warning and return.
            if (pauseMenu.menuButtonContainer == null || pauseMenu.exitGameButton == null)
            {
                Plugin.Log.LogWarning("PauseMenu button container or exitGameButton is null; skipping Pause Menu Lanmevel injection.");
                return;
            }

            Transform container = pauseMenu.menuButtonContainer.transform;

            // Already injected: reuse the existing button and refresh its label and layout snapshot.
            Transform existing = container.Find(ButtonObjectName);
            // On a match the method returns without cloning, which keeps repeated calls on the
            // same container from stacking buttons.
            if (existing != null)
            {
                _buttonObject = existing.gameObject;
                TMP_Text existingLabel = existing.GetComponentInChildren<TMP_Text>(true);
                // The margin is recaptured only for a different label object, because
                // _origLabelMargin must describe the label that UpdateLabelSafeLeftMargin edits.
                if (existingLabel != _buttonLabel)
                {
                    _buttonLabel = existingLabel;
                    _hasOrigLabelMargin = false;
                    CaptureOriginalLabelMargin();
                }
                RefreshLabel();
                // A snapshot for this same menu is kept, because recapturing after compaction
                // would record compacted sizes as originals.
                if (_snapshot == null || _snapshot.Menu != pauseMenu)
                {
                    _snapshot = CaptureLayoutSnapshot(pauseMenu, container);
                }
                return;
            }

            // Pause Menu prefab's exit button is PauseMenu.exitGameButton (not "Exit Button" from the main menu)
            int insertIndex = pauseMenu.exitGameButton.transform.GetSiblingIndex();

            GameObject newBtn = CreateClonedButton(
                pauseMenu.exitGameButton.gameObject, container, insertIndex);

            // No static state is touched when no clone was produced.
            if (newBtn == null) return;

            _buttonObject = newBtn;
            _buttonLabel = newBtn.GetComponentInChildren<TMP_Text>(true);
            _hasOrigLabelMargin = false;
            CaptureOriginalLabelMargin();
            RefreshLabel();
            // The snapshot is taken after insertion so the hidden clone is captured with the other
            // buttons, its emptied locAdjustments included.
            newBtn.SetActive(false); // shown by UpdateVisibility when appropriate
            _snapshot = CaptureLayoutSnapshot(pauseMenu, container);
            Plugin.LogDebug($"Injected Pause Menu 'Find new match' button at sibling index {insertIndex} (refHeight={_snapshot.ReferenceButtonHeight:F1}, origSpacing={_snapshot.OriginalSpacing:F1}, origHorizOffset={_snapshot.OriginalHorizontalOffset:F1}).");
        }

        /// <summary>
        /// Called every Update of the Pause Menu: shows the button only for an online client (not host, not offline) and keeps the compact layout in sync.
        /// </summary>
        internal static void UpdateVisibility(PauseMenu pauseMenu)
        {
            try
            {
                // Without an injected button there is nothing to toggle, and compaction is skipped
                // too.
                if (pauseMenu == null || _buttonObject == null) return;
                // Showing needs an active client with no local server, which rules out hosting,
                // and neither offline flag set; the null check on Plugin.Enabled covers a config
                // entry not yet bound.
                bool shouldShow = Plugin.Enabled != null && Plugin.Enabled.Value && NetworkClient.active && !NetworkServer.active && !BNetworkManager.CurrentlyPlayingOffline && !BNetworkManager.IsOfflineOrLoggedOut;
                // SetActive runs only on a real change, and the same flag later decides whether
                // native offsets must be recomputed.
                bool visibilityChanged = _buttonObject.activeSelf != shouldShow;
                if (visibilityChanged)
                {
                    _buttonObject.SetActive(shouldShow);
                }
                if (pauseMenu.menuButtonContainer != null)
                {
                    Transform container = pauseMenu.menuButtonContainer.transform;
                    // A different PauseMenu instance means the old snapshot points at another
                    // hierarchy, so a new one is captured from this menu's current state.
                    if (_snapshot == null || _snapshot.Menu != pauseMenu)
                    {
                        _snapshot = CaptureLayoutSnapshot(pauseMenu, container);
                    }
                    else if (container.childCount != _snapshot.LastContainerChildCount)
                    {
                        // Mods can add buttons after Lanmevel has captured its snapshot. Pick
                        // those up immediately so the next responsive layout pass accounts for
                        // them, without waiting for a resolution/window size change.
                        SyncNewContainerButtons(_snapshot, container);
                    }
                }
                // Returns true only when the active count of captured buttons differs from the
                // last pass, so the reflection calls and rebuild below run on changes, not every
                // frame.
                bool layoutChanged = ApplyResponsiveLayout(pauseMenu);
                if (visibilityChanged || layoutChanged)
                {
                    // UpdateButtonOffsets is the menu's own non-public method, invoked so the
                    // native stagger uses the new horizontal offset and button set.
                    if (UpdateButtonOffsetsMethod != null)
                    {
                        UpdateButtonOffsetsMethod.Invoke(pauseMenu, null);
                    }
                    // MainMenuButton.Update uses defaultWidth to drive the native selected-button size pulse.
                    // Keep it synced to any modified resting width, including common modded menu-button widths.
                    SyncMainMenuButtonDefaultWidths(_snapshot);
                    // Forces the VerticalLayoutGroup to recalculate now, so new heights and
                    // spacing take effect this frame instead of at the next layout pass.
                    if (_snapshot != null && _snapshot.ContainerRect != null)
                    {
                        LayoutRebuilder.ForceRebuildLayoutImmediate(_snapshot.ContainerRect);
                    }
                }
                // The margin depends on the label's on-screen position, which layout and window
                // changes move, so it is rechecked on each call while shown.
                if (shouldShow)
                {
                    UpdateLabelSafeLeftMargin();
                }
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed so it does not escape the per-frame
                // caller; a failure that persists logs on every call.
                Plugin.Log.LogError($"Error in PauseMenuLanmevelUI.UpdateVisibility: {e}");
            }
        }

        /// <summary>Called when language changes.</summary>
        internal static void RefreshLabel()
        {
            if (_buttonLabel != null)
            {
                // Also called right after injection, so the clone's text is replaced before it is
                // first shown.
                _buttonLabel.text = LanmevelLocalization.Get(LanmevelTextKey.FindNewMatch);
                // After the first call auto-sizing is on and fontSizeMax holds the intended size.
                // Reading it instead of fontSize keeps an auto-shrunk size from becoming the new
                // maximum; before that, the cloned label's fontSizeMax is only a default.
                float maxSize = _buttonLabel.enableAutoSizing && _buttonLabel.fontSizeMax > 0f ? _buttonLabel.fontSizeMax : _buttonLabel.fontSize;
                ConfigureSingleLineAutoSize(_buttonLabel, maxSize);
            }

            // The full refresh needs a tracked menu and a button live in the hierarchy; otherwise
            // only the margin is rechecked.
            if (_snapshot != null
                && _snapshot.Menu != null
                && _buttonObject != null
                && _buttonObject.activeInHierarchy)
            {
                // The translated label can change width; re-apply native offsets and
                // widths right away instead of waiting for the next layout change.
                if (UpdateButtonOffsetsMethod != null)
                {
                    UpdateButtonOffsetsMethod.Invoke(_snapshot.Menu, null);
                }
                // Widths are synced after the native offset pass so each button's pulse base
                // matches the size that pass leaves.
                SyncMainMenuButtonDefaultWidths(_snapshot);
                UpdateLabelSafeLeftMargin();
            }
            else if (_buttonLabel != null)
            {
                UpdateLabelSafeLeftMargin();
            }
        }

        // ============================================================
        // Internals
        // ============================================================

        /// <summary>
        /// Deep copy Exit Button (including MainMenuButton/Image/Localize)
        /// - Remove LocalizeStringEvent so it doesn't drive the clone's label
        /// - Empty the clone's locAdjustments array so the original entries stay untouched
        /// - Re-register the button's onClick to use our requeue logic
        /// - Start hidden, refresh visibility and style at runtime
        /// </summary>
        private static GameObject CreateClonedButton(GameObject template, Transform container, int insertIndex)
        {
            // First clone into an inactive staging parent so that MainMenuButton.Awake
            // doesn't run before the clone is configured; then move it into the Pause Menu.
            GameObject stage = new GameObject("__LanmevelPauseCloneStage");
            stage.SetActive(false);

            try
            {
                // worldPositionStays false keeps the template's local layout values instead of
                // converting them into the staging object's space.
                GameObject clone = UnityEngine.Object.Instantiate<GameObject>(template, stage.transform, false);
                clone.name = ButtonObjectName;

                // Localization: remove the cloned Exit Button's LocalizeStringEvent.
                foreach (var stringEvent in clone.GetComponentsInChildren<UnityEngine.Localization.Components.LocalizeStringEvent>(true))
                {
                    // DestroyImmediate removes the components now rather than at the end of the
                    // frame, so nothing later in this setup sees them on the clone.
                    UnityEngine.Object.DestroyImmediate(stringEvent);
                }

                MainMenuButton mmButton = clone.GetComponent<MainMenuButton>();

                if (mmButton != null && MainMenuButtonLocAdjustmentsField != null)
                {
                    // Replace this clone-only array with a typed empty array so the clone
                    // skips the fixed-localization branch while leaving the original
                    // prefab array untouched.
                    var elementType = MainMenuButtonLocAdjustmentsField.FieldType.GetElementType();
                    if (elementType != null)
                    {
                        // Array.CreateInstance is used because the element type is only known
                        // through reflection.
                        MainMenuButtonLocAdjustmentsField.SetValue(mmButton, Array.CreateInstance(elementType, 0));
                    }
                }

                // Replace the exit button's native onClick with the immediate requeue action.
                Button btn = clone.GetComponent<Button>();
                if (btn != null)
                {
                    // A new event object drops every listener copied from the exit button, so
                    // clicking no longer runs the exit action.
                    btn.onClick = new Button.ButtonClickedEvent();
                    btn.onClick.AddListener(LanmevelAutoRequeue
                        .TriggerImmediateRequeueFromPauseMenu);
                }

                // Kept inactive after reparenting so it stays hidden until UpdateVisibility
                // decides to show it.
                clone.SetActive(false);
                clone.transform.SetParent(container, false);
                clone.transform.SetSiblingIndex(insertIndex);
                return clone;
            }
            finally
            {
                // Destroy is deferred to the end of the frame; the clone has already left the
                // stage, so only the empty staging object goes, and if setup throws before
                // reparenting the half-built clone goes with it.
                UnityEngine.Object.Destroy(stage);
            }
        }

        /// <summary>
        /// Records container spacing, padding and the menu's horizontal offset as they are now,
        /// then scans for buttons; values read here only count as originals if no compaction has
        /// touched this menu yet.
        /// </summary>
        private static LayoutSnapshot CaptureLayoutSnapshot(PauseMenu pauseMenu, Transform container)
        {
            // A missing VerticalLayoutGroup is tolerated: spacing and padding fall back to zero
            // and later steps that touch the group are skipped.
            VerticalLayoutGroup layout = container.GetComponent<VerticalLayoutGroup>();
            LayoutSnapshot snapshot = new LayoutSnapshot
            {
                Menu = pauseMenu,
                ContainerRect = container as RectTransform,
                LayoutGroup = layout,
                OriginalSpacing = layout != null ? layout.spacing : 0f,
                OriginalPaddingLeft = layout != null ? layout.padding.left : 0,
                OriginalPaddingRight = layout != null ? layout.padding.right : 0,
                OriginalPaddingTop = layout != null ? layout.padding.top : 0,
                OriginalPaddingBottom = layout != null ? layout.padding.bottom : 0,
                OriginalHorizontalOffset = pauseMenu.buttonHorizontalOffset,
                ReferenceButtonHeight = 0f,
                LastContainerChildCount = container.childCount,
            };

            SyncNewContainerButtons(snapshot, container);
            return snapshot;
        }

        /// <summary>
        /// Adds metrics for each button in the container not yet captured; entries already present
        /// and buttons since destroyed stay in the list as they are.
        /// </summary>
        private static void SyncNewContainerButtons(LayoutSnapshot snapshot, Transform container)
        {
            // Stored first, so only a later change in child count, not in buttons found, triggers
            // the next rescan.
            snapshot.LastContainerChildCount = container.childCount;

            // includeInactive true finds hidden buttons too, the injected clone included, and
            // searches all descendants rather than direct children only.
            Button[] containerButtons = container.GetComponentsInChildren<Button>(true);
            bool addedButton = false;
            for (int i = 0; i < containerButtons.Length; i++)
            {
                Button button = containerButtons[i];
                if (button == null) continue;

                bool known = false;
                // Identity comparison against every captured button; a known button keeps its
                // first-captured originals, so rescans never overwrite them with compacted values.
                for (int j = 0; j < snapshot.Buttons.Count; j++)
                {
                    if (snapshot.Buttons[j].Button == button)
                    {
                        known = true;
                        break;
                    }
                }
                if (known) continue;

                RectTransform rect = button.GetComponent<RectTransform>();
                LayoutElement layoutElement = button.GetComponent<LayoutElement>();
                MainMenuButton mmButton = button.GetComponent<MainMenuButton>();
                TMP_Text label = GetButtonLabel(button, mmButton);

                float originalHeight = rect != null ? rect.sizeDelta.y : 0f;
                // A zero or negative sizeDelta height occurs when the anchors stretch vertically,
                // so the computed rect height is used instead.
                if (originalHeight <= 0f && rect != null)
                {
                    originalHeight = rect.rect.height;
                }

                float originalPreferredHeight = layoutElement != null ? layoutElement.preferredHeight : -1f;
                float originalMinHeight = layoutElement != null ? layoutElement.minHeight : -1f;
                float originalFontSize = GetOriginalFontSize(mmButton, label);
                float[] originalLocFontSizes = CaptureLocAdjustmentFontSizes(mmButton);

                // Only the first button with a usable height sets the reference, preferred height
                // when above zero, else rect height; e.g. preferredHeight -1 and sizeDelta.y 60
                // give 60.
                if (snapshot.ReferenceButtonHeight <= 0f)
                {
                    snapshot.ReferenceButtonHeight = originalPreferredHeight > 0f
                        ? originalPreferredHeight
                        : originalHeight;
                }

                snapshot.Buttons.Add(new ButtonOriginalMetrics
                {
                    Button = button,
                    Rect = rect,
                    LayoutElement = layoutElement,
                    MmButton = mmButton,
                    Label = label,
                    OriginalHeight = originalHeight,
                    OriginalPreferredHeight = originalPreferredHeight,
                    OriginalMinHeight = originalMinHeight,
                    OriginalFontSize = originalFontSize,
                    OriginalLocFontSizes = originalLocFontSizes
                });
                addedButton = true;
            }

            if (addedButton)
            {
                // Forces the next ApplyResponsiveLayout to run even if the active count is
                // unchanged, so new buttons get compacted or restored sizes too.
                snapshot.LastAppliedActiveCount = -1;
            }
        }

        /// <summary>
        /// Copies each captured MainMenuButton's current resting width (sizeDelta.x) into its
        /// non-public defaultWidth; buttons without a positive width keep their stored value.
        /// </summary>
        private static void SyncMainMenuButtonDefaultWidths(LayoutSnapshot snapshot)
        {
            if (snapshot == null || MainMenuButtonDefaultWidthField == null)
            {
                return;
            }

            for (int i = 0; i < snapshot.Buttons.Count; i++)
            {
                ButtonOriginalMetrics metrics = snapshot.Buttons[i];
                if (metrics.MmButton != null && metrics.Rect != null)
                {
                    float width = metrics.Rect.sizeDelta.x;
                    if (width > 0f)
                    {
                        MainMenuButtonDefaultWidthField.SetValue(metrics.MmButton, width);
                    }
                }
            }
        }

        /// <summary>
        /// Counts active captured buttons and returns false when nothing changed; otherwise either
        /// restores the originals or scales heights, spacing, padding, offset and fonts, and
        /// returns true so the caller re-runs the native offset pass and rebuild.
        /// </summary>
        private static bool ApplyResponsiveLayout(PauseMenu pauseMenu)
        {
            if (_snapshot == null || _snapshot.Menu != pauseMenu)
            {
                return false;
            }

            // Counts captured buttons whose own active flag is set, the injected one included once
            // shown; parent activity is not considered.
            int activeCount = 0;
            for (int i = 0; i < _snapshot.Buttons.Count; i++)
            {
                Button button = _snapshot.Buttons[i].Button;
                if (button != null && button.gameObject.activeSelf) activeCount++;
            }
            if (activeCount == _snapshot.LastAppliedActiveCount)
            {
                return false;
            }
            _snapshot.LastAppliedActiveCount = activeCount;

            // Up to the vanilla button count the native layout fits; restore it.
            if (activeCount <= VanillaMaxButtonCount || _snapshot.ReferenceButtonHeight <= 0f)
            {
                // Also taken when no reference height exists, since the sizing below divides by
                // it.
                RestoreOriginalLayout(pauseMenu);
                return true;
            }

            float originalHeight = _snapshot.ReferenceButtonHeight;
            float originalSpacing = _snapshot.OriginalSpacing;
            // The compacted list keeps the height six original buttons and five gaps take.
            // Example: height 60, spacing 20, seven active: container 460, spacing max(2,
            // round(13)) = 13, height floor((460 - 78) / 7) = 54, inside the clamp [43.2, 60],
            // font ratio 54/60 = 0.9.
            float containerHeight = VanillaMaxButtonCount * originalHeight + (VanillaMaxButtonCount - 1) * originalSpacing;
            float targetSpacing = Mathf.Max(2f, Mathf.Round(originalSpacing * 0.65f));
            float exactButtonHeight = Mathf.Floor((containerHeight - (activeCount - 1) * targetSpacing) / activeCount);
            // The clamp keeps buttons between 72 and 100 percent of the original height, so with
            // many buttons the list grows taller than six originals instead of shrinking further.
            float targetButtonHeight = Mathf.Clamp(exactButtonHeight, originalHeight * 0.72f, originalHeight);
            // Font scale follows the height ratio but stays within 0.84 to 0.94, so compacted text
            // shrinks by at least 6 percent and never below 84 percent.
            float locRatio = Mathf.Clamp(targetButtonHeight / originalHeight, 0.84f, 0.94f);

            if (_snapshot.LayoutGroup != null)
            {
                _snapshot.LayoutGroup.spacing = targetSpacing;
                // Reclaim a small amount of bottom menu padding while preserving a visible gap.
                _snapshot.LayoutGroup.padding.bottom = Mathf.RoundToInt(_snapshot.OriginalPaddingBottom * 0.75f);
            }

            // Scale the alternating horizontal offset so the total stagger matches the vanilla six-button span.
            pauseMenu.buttonHorizontalOffset = _snapshot.OriginalHorizontalOffset * (VanillaMaxButtonCount - 1) / (activeCount - 1);

            for (int i = 0; i < _snapshot.Buttons.Count; i++)
            {
                ButtonOriginalMetrics metrics = _snapshot.Buttons[i];
                // Destroyed buttons remain in the list and are skipped through Unity's null check.
                if (metrics.Button == null) continue;

                if (metrics.Rect != null)
                {
                    metrics.Rect.SetSizeWithCurrentAnchors(
                        RectTransform.Axis.Vertical, targetButtonHeight);
                }

                if (metrics.LayoutElement != null)
                {
                    if (metrics.OriginalPreferredHeight > 0f)
                    {
                        // Only fields that held a positive value originally are written, so a
                        // button sized purely by its RectTransform gains no layout constraint.
                        metrics.LayoutElement.preferredHeight = targetButtonHeight;
                    }
                    if (metrics.OriginalMinHeight > 0f)
                    {
                        // The minimum never exceeds the new target, or the layout group would keep
                        // the button taller than compaction intends.
                        metrics.LayoutElement.minHeight = Mathf.Min(metrics.OriginalMinHeight, targetButtonHeight);
                    }
                }

                if (metrics.OriginalFontSize > 0f)
                {
                    // Example: original font 30 at ratio 0.9 gives 27; a button with no known font
                    // size (zero) keeps its text size.
                    ApplyFontSize(metrics, metrics.OriginalFontSize * locRatio, locRatio);
                }
            }

            Plugin.LogDebug($"Compacted Pause Menu for {activeCount} active buttons: " +
                            $"height {originalHeight:F1}->{targetButtonHeight:F1}, " +
                            $"spacing {originalSpacing:F1}->{targetSpacing:F1}, " +
                            $"horizOffset {_snapshot.OriginalHorizontalOffset:F1}->{pauseMenu.buttonHorizontalOffset:F1}, " +
                            $"fontRatio={locRatio:F2}.");
            return true;
        }

        /// <summary>
        /// Writes every captured original back: spacing, bottom padding, horizontal offset,
        /// heights, and font sizes at ratio 1, which also returns locAdjustments entries to their
        /// captured sizes.
        /// </summary>
        private static void RestoreOriginalLayout(PauseMenu pauseMenu)
        {
            if (_snapshot.LayoutGroup != null)
            {
                _snapshot.LayoutGroup.spacing = _snapshot.OriginalSpacing;
                _snapshot.LayoutGroup.padding.bottom = _snapshot.OriginalPaddingBottom;
            }
            pauseMenu.buttonHorizontalOffset = _snapshot.OriginalHorizontalOffset;

            for (int i = 0; i < _snapshot.Buttons.Count; i++)
            {
                ButtonOriginalMetrics metrics = _snapshot.Buttons[i];
                if (metrics.Button == null) continue;

                // A zero original height means none was measured, so the current height is kept.
                if (metrics.Rect != null && metrics.OriginalHeight > 0f)
                {
                    metrics.Rect.SetSizeWithCurrentAnchors(
                        RectTransform.Axis.Vertical, metrics.OriginalHeight);
                }

                if (metrics.LayoutElement != null)
                {
                    if (metrics.OriginalPreferredHeight > 0f)
                    {
                        metrics.LayoutElement.preferredHeight = metrics.OriginalPreferredHeight;
                    }
                    if (metrics.OriginalMinHeight > 0f)
                    {
                        metrics.LayoutElement.minHeight = metrics.OriginalMinHeight;
                    }
                }

                if (metrics.OriginalFontSize > 0f)
                {
                    ApplyFontSize(metrics, metrics.OriginalFontSize, 1f);
                }
            }
        }

        /// <summary>
        /// Prefers the label the MainMenuButton references privately, then falls back to the first
        /// TMP_Text under the button, inactive ones included.
        /// </summary>
        private static TMP_Text GetButtonLabel(Button button, MainMenuButton mmButton)
        {
            if (mmButton != null && MainMenuButtonLabelField != null)
            {
                TMP_Text mmLabel = MainMenuButtonLabelField.GetValue(mmButton) as TMP_Text;
                if (mmLabel != null) return mmLabel;
            }
            return button != null ? button.GetComponentInChildren<TMP_Text>(true) : null;
        }

        /// <summary>
        /// The stored default is used only once the button's cached rectTransform field is set and
        /// the value is a positive float; otherwise the label's current size, or zero without a
        /// label, which later disables font scaling for that button.
        /// </summary>
        private static float GetOriginalFontSize(MainMenuButton mmButton, TMP_Text label)
        {
            if (mmButton != null
                && MainMenuButtonRectTransformField != null
                && MainMenuButtonDefaultFontSizeField != null
                && MainMenuButtonRectTransformField.GetValue(mmButton) != null)
            {
                object raw = MainMenuButtonDefaultFontSizeField.GetValue(mmButton);
                if (raw is float stored && stored > 0f) return stored;
            }
            return label != null ? label.fontSize : 0f;
        }

        private static float[] CaptureLocAdjustmentFontSizes(MainMenuButton mmButton)
        {
            if (mmButton == null
                || MainMenuButtonLocAdjustmentsField == null
                || LocAdjustmentFontSizeField == null)
            {
                return null;
            }

            // Missing or empty arrays return null, which makes ApplyFontSize skip per-locale
            // scaling; the injected clone's emptied array lands here.
            Array adjustments = MainMenuButtonLocAdjustmentsField.GetValue(mmButton) as Array;
            if (adjustments == null || adjustments.Length == 0) return null;

            float[] values = new float[adjustments.Length];
            for (int i = 0; i < adjustments.Length; i++)
            {
                object adjustment = adjustments.GetValue(i);
                // A null entry leaves zero in its slot, and ApplyFontSize skips zero slots.
                if (adjustment == null) continue;
                object raw = LocAdjustmentFontSizeField.GetValue(adjustment);
                if (raw is float value)
                {
                    values[i] = value;
                }
            }
            return values;
        }

        /// <summary>
        /// Scales per-locale sizes from their captured originals by locRatio, stores fontSize as
        /// the button's default, then resizes the label through the button's own locale handler or
        /// directly.
        /// </summary>
        private static void ApplyFontSize(ButtonOriginalMetrics metrics, float fontSize, float locRatio)
        {
            if (metrics.MmButton != null
                && metrics.OriginalLocFontSizes != null
                && MainMenuButtonLocAdjustmentsField != null
                && LocAdjustmentFontSizeField != null)
            {
                Array adjustments = MainMenuButtonLocAdjustmentsField.GetValue(metrics.MmButton) as Array;
                if (adjustments != null)
                {
                    // Uses the shorter of the live array and the captured values, so indexing
                    // stays inside both if the array was replaced.
                    int count = Math.Min(adjustments.Length, metrics.OriginalLocFontSizes.Length);
                    for (int i = 0; i < count; i++)
                    {
                        float original = metrics.OriginalLocFontSizes[i];
                        if (original <= 0f) continue;
                        object adjustment = adjustments.GetValue(i);
                        if (adjustment == null) continue;
                        LocAdjustmentFontSizeField.SetValue(adjustment, original * locRatio);
                        // Writing the element back matters for a value type: GetValue returns a
                        // boxed copy, and the field change only reaches the array once that copy
                        // is stored again.
                        adjustments.SetValue(adjustment, i);
                    }
                }
            }

            if (metrics.MmButton != null && MainMenuButtonDefaultFontSizeField != null)
            {
                // Set before the label step below, so the stored default already holds the new
                // size when the locale handler is invoked.
                MainMenuButtonDefaultFontSizeField.SetValue(metrics.MmButton, fontSize);
            }

            if (metrics.Label != null)
            {
                if (metrics.Label == _buttonLabel)
                {
                    // The injected label keeps its single-line auto-size setup with the requested
                    // size as its maximum, and the native handler is not called for it.
                    ConfigureSingleLineAutoSize(metrics.Label, fontSize);
                    return;
                }

                // Let MainMenuButton.OnLocaleChanged re-apply sizing when its rectTransform
                // cache is available; otherwise size the label directly.
                if (metrics.MmButton != null
                    && MainMenuButtonRectTransformField != null
                    && MainMenuButtonRectTransformField.GetValue(metrics.MmButton) != null
                    && MainMenuButtonOnLocaleChangedMethod != null)
                {
                    MainMenuButtonOnLocaleChangedMethod.Invoke(metrics.MmButton, null);
                }
                else
                {
                    metrics.Label.fontSize = fontSize;
                }
            }
        }

        private static void ConfigureSingleLineAutoSize(TMP_Text label, float maxFontSize)
        {
            if (label == null) return;
            // Keep the label on one line, shrinking the text to fit and ending with an ellipsis if needed.
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.enableAutoSizing = true;
            // A non-positive size still turns on auto-sizing but leaves the existing size limits
            // unchanged.
            if (maxFontSize > 0f)
            {
                label.fontSizeMax = maxFontSize;
                // Minimum is 55 percent of the maximum but never under 12: a maximum of 30 gives
                // 16.5, a maximum of 20 gives 12.
                label.fontSizeMin = Mathf.Max(12f, maxFontSize * 0.55f);
                label.fontSize = maxFontSize;
            }
        }

        private static void CaptureOriginalLabelMargin()
        {
            if (_buttonLabel != null)
            {
                // Vector4 is a struct, so this stores a copy that later margin writes do not
                // change.
                _origLabelMargin = _buttonLabel.margin;
                _hasOrigLabelMargin = true;
            }
        }

        /// <summary>
        /// Enlarge the label's left margin so its text stays at least MinLeftScreenPadding from the screen's left edge.
        /// </summary>
        private static void UpdateLabelSafeLeftMargin()
        {
            if (_buttonLabel == null) return;
            // When no capture exists yet, the label's current margin becomes the baseline.
            if (!_hasOrigLabelMargin)
            {
                CaptureOriginalLabelMargin();
            }

            RectTransform labelRt = _buttonLabel.rectTransform;
            Canvas canvas = _buttonLabel.canvas != null ? _buttonLabel.canvas : _buttonLabel.GetComponentInParent<Canvas>(true);
            Canvas rootCanvas = canvas != null ? canvas.rootCanvas : null;
            if (labelRt == null || rootCanvas == null) return;
            // A world-space canvas has no screen edge to measure against, so the margin is left as
            // is there.
            if (rootCanvas.renderMode == RenderMode.WorldSpace) return;

            RectTransform rootRt = rootCanvas.transform as RectTransform;
            if (rootRt == null) return;

            labelRt.GetWorldCorners(WorldCornersBuffer);
            // GetWorldCorners returns bottom-left at index 0 and bottom-right at index 3; both are
            // converted into the root canvas's local space.
            float labelLeftInRoot = rootRt.InverseTransformPoint(WorldCornersBuffer[0]).x;
            float labelRightInRoot = rootRt.InverseTransformPoint(WorldCornersBuffer[3]).x;
            // Distance of the label's left edge from the root canvas's left edge, in root units.
            float leftInRoot = labelLeftInRoot - rootRt.rect.xMin;
            float labelWidthInRoot = Mathf.Abs(labelRightInRoot - labelLeftInRoot);
            // Ratio of the label's local width to its width in root space, converting root units
            // into the units the margin uses; 1 when either width is near zero.
            float canvasToLocalScale = labelWidthInRoot > 0.01f && labelRt.rect.width > 0.01f
                ? labelRt.rect.width / labelWidthInRoot
                : 1f;
            // Grows only as far as needed to start the text 20 units from the edge, never below
            // the original; e.g. a label 5 units from the edge at scale 1 gives max(original, 15),
            // while at 50 units the term is -30 and the original stays.
            float leftMargin = Mathf.Max(_origLabelMargin.x, (MinLeftScreenPadding - leftInRoot) * canvasToLocalScale);
            Vector4 desired = _origLabelMargin;
            desired.x = leftMargin;

            // Skips the write and the log while the margin is already within tolerance, which
            // keeps this per-frame check quiet.
            if ((_buttonLabel.margin - desired).sqrMagnitude > 0.001f)
            {
                _buttonLabel.margin = desired;
                Plugin.LogDebug($"Pause Menu label safe margin updated: labelLeftInCanvas={leftInRoot:F1}, leftMargin={leftMargin:F1}.");
            }
        }
    }
}
