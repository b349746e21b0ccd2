/*
 * Adds a "Lanmevel" button to the game's main menu, placed directly above Start game, and tightens
 * the existing menu layout so the extra button fits. Inject reads the Start game button through
 * reflection and reuses a Lanmevel child if one already exists. Otherwise it compacts the layout,
 * clones the button, rebuilds the layout and refreshes navigation. Private members of MainMenu,
 * MainMenuButton and the locale-adjustment element type are reached through reflection handles
 * cached once in static fields; any of these may be null, and each use checks for that. The
 * created object and its labels are kept in static state that SetVisible, RefreshLabel and Cleanup
 * act on.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Lanmevel
{
    internal static class MainMenuLanmevelUI
    {
        private const string LanmevelObjectName = "Lanmevel";
        /// <summary>
        /// Fallback logo height, used when the Logo's own sizeDelta height is zero or negative.
        /// </summary>
        private const float VanillaLogoHeight = 380.2f;
        private const float CompactLogoHeight = 340f;
        private const float CompactSpacingHeight = 4f;
        private const float CompactButtonHeight = 84f;
        /// <summary>
        /// Height threshold below which a button without a reflected rectTransform gets its label
        /// font scaled directly.
        /// </summary>
        private const float VanillaButtonHeight = 92f;
        private const float CompactGroupSpacing = 5f;
        private const int CompactBottomPadding = 68;
        /// <summary>
        /// Scale factor for compacted font sizes; for example, a stored size of 48 becomes 45.12.
        /// </summary>
        private const float FontScaleRatio = 0.94f;

        /// <summary>
        /// Target widths keyed by child object name, compared without regard to case. Buttons whose
        /// names are not listed keep their current width, and the Lanmevel entry sizes the cloned
        /// button.
        /// </summary>
        private static readonly Dictionary<string, float> CompactButtonWidths =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
            {
                { LanmevelObjectName, 724f },
                { "Start game", 636f },
                { "Join game", 554f },
                { "Settings", 492f },
                { "Credits", 462f },
                { "Achievements", 508f },
                { "Exit game", 592f }
            };

        private static readonly FieldInfo StartGameButtonField =
            AccessTools.Field(typeof(MainMenu), "startGameButton");

        private static readonly FieldInfo LobbyInitMenuField =
            AccessTools.Field(typeof(MainMenu), "lobbyInitializationMenu");

        private static readonly FieldInfo MainMenuButtonLabelField =
            AccessTools.Field(typeof(MainMenuButton), "label");

        private static readonly FieldInfo MainMenuButtonLocAdjustmentsField =
            AccessTools.Field(typeof(MainMenuButton), "locAdjustments");

        private static readonly FieldInfo MainMenuButtonDefaultWidthField =
            AccessTools.Field(typeof(MainMenuButton), "defaultWidth");

        private static readonly FieldInfo MainMenuButtonDefaultFontSizeField =
            AccessTools.Field(typeof(MainMenuButton), "defaultFontSize");

        private static readonly FieldInfo MainMenuButtonRectTransformField =
            AccessTools.Field(typeof(MainMenuButton), "rectTransform");

        private static readonly MethodInfo MainMenuButtonOnLocaleChangedMethod =
            AccessTools.Method(typeof(MainMenuButton), "OnLocaleChanged");

        /// <summary>
        /// Resolves the fontSize field on the element type of the locAdjustments array. This is
        /// null when locAdjustments was not found or its type has no element type.
        /// </summary>
        private static readonly FieldInfo LocAdjustmentFontSizeField =
            MainMenuButtonLocAdjustmentsField?.FieldType.GetElementType() != null
                ? AccessTools.Field(MainMenuButtonLocAdjustmentsField.FieldType.GetElementType(), "fontSize")
                : null;

        /// <summary>
        /// The injected button, shared by SetVisible and Cleanup; null before injection and after
        /// Cleanup.
        /// </summary>
        private static GameObject _lanmevelObject;
        /// <summary>
        /// Every TextMeshProUGUI under the injected button, inactive ones included, so RefreshLabel
        /// can rewrite all of them.
        /// </summary>
        private static TextMeshProUGUI[] _lanmevelLabels;

        /// <summary>
        /// Destroys the injected button and drops the label references. The labels are cleared even
        /// when the object is already gone.
        /// </summary>
        internal static void Cleanup()
        {
            if (_lanmevelObject != null)
            {
                UnityEngine.Object.Destroy(_lanmevelObject);
                _lanmevelObject = null;
            }

            _lanmevelLabels = null;
        }

        /// <summary>
        /// Acts only when the requested state differs from activeSelf. It then lets the parent's
        /// SingleAxisNavigationGroup recompute navigation now that the button has appeared or
        /// disappeared.
        /// </summary>
        internal static void SetVisible(bool visible)
        {
            if (_lanmevelObject != null && _lanmevelObject.activeSelf != visible)
            {
                _lanmevelObject.SetActive(visible);

                Transform parent = _lanmevelObject.transform.parent;
                if (parent != null)
                {
                    SingleAxisNavigationGroup group = parent.GetComponent<SingleAxisNavigationGroup>();
                    if (group != null)
                    {
                        group.UpdateNavigation();
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing before injection. Null entries are skipped because individual labels can be
        /// destroyed while the array is still held.
        /// </summary>
        internal static void RefreshLabel()
        {
            if (_lanmevelLabels == null)
            {
                return;
            }

            string text = LanmevelLocalization.Get(LanmevelTextKey.Lanmevel);
            for (int i = 0; i < _lanmevelLabels.Length; i++)
            {
                if (_lanmevelLabels[i] != null)
                {
                    _lanmevelLabels[i].text = text;
                }
            }
        }

        /// <summary>
        /// Returns null when the menu is null, when the field could not be reflected, or when the
        /// stored value is not a LobbyInitializationMenu.
        /// </summary>
        internal static LobbyInitializationMenu GetLobbyInitializationMenu(MainMenu mainMenu)
        {
            if (mainMenu == null || LobbyInitMenuField == null)
            {
                return null;
            }

            return LobbyInitMenuField.GetValue(mainMenu) as LobbyInitializationMenu;
        }

        /// <summary>
        /// Every failure is logged and caught, so a broken injection leaves the vanilla menu in
        /// place instead of throwing out of the caller.
        /// </summary>
        internal static void Inject(MainMenu mainMenu)
        {
            try
            {
                if (StartGameButtonField == null)
                {
                    Plugin.Log.LogError("Could not reflect MainMenu.startGameButton; skipping Lanmevel button injection.");
                    return;
                }

                // The "as" cast turns a value of an unexpected type into null, which is then
                // handled by the check below.
                Button templateButton = StartGameButtonField.GetValue(mainMenu) as Button;
                if (templateButton == null)
                {
                    Plugin.Log.LogError("MainMenu.startGameButton was null; skipping Lanmevel button injection.");
                    return;
                }

                Transform buttonsParent = templateButton.transform.parent;
                if (buttonsParent == null)
                {
                    Plugin.Log.LogError("Start game button has no parent container; skipping Lanmevel button injection.");
                    return;
                }

                // If a Lanmevel child already exists, it is reused and the layout is not
                // compacted again. Compaction multiplies font sizes and logo scale, so running it
                // twice would shrink them twice.
                Transform existingLanmevel = buttonsParent.Find(LanmevelObjectName);
                if (existingLanmevel != null)
                {
                    _lanmevelObject = existingLanmevel.gameObject;
                    _lanmevelLabels = existingLanmevel.GetComponentsInChildren<TextMeshProUGUI>(true);
                    RefreshLabel();
                    return;
                }

                // Runs before the clone is added, so the Lanmevel button is not compacted by this
                // pass; CreateClonedButton gives it compact size directly.
                CompactExistingLayout(buttonsParent);

                // Inserting at Start game's index places Lanmevel directly above it.
                int insertIndex = templateButton.transform.GetSiblingIndex();
                GameObject lanmevel = CreateClonedButton(mainMenu, templateButton, buttonsParent, insertIndex);
                if (lanmevel == null)
                {
                    return;
                }

                _lanmevelObject = lanmevel;

                RectTransform buttonsRectTransform = buttonsParent as RectTransform;
                if (buttonsRectTransform != null)
                {
                    // Forces the layout to update immediately, so positions are current before
                    // navigation is recomputed below.
                    LayoutRebuilder.ForceRebuildLayoutImmediate(buttonsRectTransform);
                }

                SingleAxisNavigationGroup navGroup = buttonsParent.GetComponent<SingleAxisNavigationGroup>();
                if (navGroup != null)
                {
                    navGroup.UpdateNavigation();
                }

                MenuNavigation menuNavigation = buttonsParent.GetComponent<MenuNavigation>();
                // Reselection happens only with a gamepad, presumably because the new sibling can
                // shift the current selection.
                if (menuNavigation != null && InputManager.UsingGamepad)
                {
                    menuNavigation.Reselect();
                }

                Plugin.LogDebug(string.Format("Injected Lanmevel button at sibling index {0} under '{1}'.", insertIndex, buttonsParent.name));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Failed to inject Lanmevel main menu button: " + ex);
            }
        }

        /// <summary>
        /// The clone is built under an inactive stage object, so it stays inactive in the hierarchy
        /// while its components are edited and is reparented only once configured. The finally
        /// block destroys the stage, which also removes a half-built clone if an exception is
        /// thrown.
        /// </summary>
        private static GameObject CreateClonedButton(MainMenu mainMenu, Button templateButton, Transform buttonsParent, int insertIndex)
        {
            GameObject stageObject = new GameObject("__LanmevelCloneStage");
            stageObject.SetActive(false);

            try
            {
                GameObject lanmevel = UnityEngine.Object.Instantiate(templateButton.gameObject, stageObject.transform, false);
                lanmevel.name = LanmevelObjectName;

                // Do not let the cloned string-table event overwrite the label on locale refresh.
                foreach (UnityEngine.Localization.Components.LocalizeStringEvent stringEvent in
                    lanmevel.GetComponentsInChildren<UnityEngine.Localization.Components.LocalizeStringEvent>(true))
                {
                    // DestroyImmediate is used because Destroy is deferred, and the event would
                    // otherwise still be present when the clone is activated.
                    UnityEngine.Object.DestroyImmediate(stringEvent);
                }

                MainMenuButton mmButton = lanmevel.GetComponent<MainMenuButton>();
                if (mmButton != null && MainMenuButtonLocAdjustmentsField != null)
                {
                    Type elementType = MainMenuButtonLocAdjustmentsField.FieldType.GetElementType();
                    if (elementType != null)
                    {
                        // An empty array stops the template's per-locale font or width overrides
                        // from applying to the Lanmevel label.
                        MainMenuButtonLocAdjustmentsField.SetValue(mmButton, Array.CreateInstance(elementType, 0));
                    }
                }

                // Zero means the template has no usable stored default, so each label's own
                // fontSize is used instead.
                float templateFontSize = 0f;
                MainMenuButton templateMMButton = templateButton.GetComponent<MainMenuButton>();
                if (templateMMButton != null && MainMenuButtonDefaultFontSizeField != null)
                {
                    object value = MainMenuButtonDefaultFontSizeField.GetValue(templateMMButton);
                    if (value is float storedFontSize && storedFontSize > 0f)
                    {
                        templateFontSize = storedFontSize;
                    }
                }

                TextMeshProUGUI[] labels = lanmevel.GetComponentsInChildren<TextMeshProUGUI>(true);
                string lanmevelText = LanmevelLocalization.Get(LanmevelTextKey.Lanmevel);
                for (int i = 0; i < labels.Length; i++)
                {
                    labels[i].text = lanmevelText;
                    // Inactive labels only receive the text; wrapping and sizing settings are
                    // applied to active ones only.
                    if (labels[i].gameObject.activeSelf)
                    {
                        labels[i].textWrappingMode = TextWrappingModes.NoWrap;
                        labels[i].overflowMode = TextOverflowModes.Ellipsis;
                        labels[i].enableAutoSizing = true;
                        float targetFontSize = templateFontSize > 0f ? templateFontSize : labels[i].fontSize;
                        if (targetFontSize > 0f)
                        {
                            labels[i].fontSizeMax = targetFontSize;
                            // Auto-sizing may shrink to 60% of the target, but never below 14. A
                            // target of 40 gives a minimum of 24, and a target of 20 gives 14
                            // because 12 is below the floor.
                            labels[i].fontSizeMin = Mathf.Max(14f, targetFontSize * 0.6f);
                            labels[i].fontSize = targetFontSize;
                        }
                    }
                }

                _lanmevelLabels = labels;

                RectTransform rectTransform = lanmevel.GetComponent<RectTransform>();
                if (rectTransform != null)
                {
                    // A left-center pivot keeps the left edge in place, so the width of 724
                    // extends to the right, matching how the other compacted buttons are sized by
                    // width only.
                    float targetWidth = CompactButtonWidths[LanmevelObjectName];
                    rectTransform.pivot = new Vector2(0f, 0.5f);
                    rectTransform.sizeDelta = new Vector2(targetWidth, CompactButtonHeight);
                }

                Button lanmevelButton = lanmevel.GetComponent<Button>();
                if (lanmevelButton != null)
                {
                    // Replacing the event drops every listener copied from Start game, so clicking
                    // this button only starts Lanmevel.
                    lanmevelButton.onClick = new Button.ButtonClickedEvent();
                    lanmevelButton.onClick.AddListener(delegate
                    {
                        LanmevelController.StartLanmevel(mainMenu);
                    });
                }

                // Activated while still under the inactive stage, so it becomes active in the
                // hierarchy only when reparented into the live menu. SetParent with false keeps
                // the local layout values, and the sibling index is set after parenting.
                lanmevel.SetActive(true);
                lanmevel.transform.SetParent(buttonsParent, false);
                lanmevel.transform.SetSiblingIndex(insertIndex);
                return lanmevel;
            }
            finally
            {
                UnityEngine.Object.Destroy(stageObject);
            }
        }

        /// <summary>
        /// Shrinks the group's spacing and bottom padding, the Logo, the Spacing object and every
        /// MainMenuButton child. Other children are left untouched.
        /// </summary>
        private static void CompactExistingLayout(Transform buttonsParent)
        {
            VerticalLayoutGroup layoutGroup = buttonsParent.GetComponent<VerticalLayoutGroup>();
            if (layoutGroup != null)
            {
                layoutGroup.spacing = CompactGroupSpacing;
                layoutGroup.padding.bottom = CompactBottomPadding;
            }

            for (int i = 0; i < buttonsParent.childCount; i++)
            {
                Transform child = buttonsParent.GetChild(i);
                RectTransform rectTransform = child as RectTransform;
                if (rectTransform == null)
                {
                    continue;
                }

                if (string.Equals(child.name, "Logo", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: with the vanilla height of 380.2, the ratio is 340 / 380.2 ≈ 0.894,
                    // so the Pivot child's visuals shrink by the same proportion as the Logo's
                    // rect.
                    float originalHeight = rectTransform.sizeDelta.y > 0f ? rectTransform.sizeDelta.y : VanillaLogoHeight;
                    float logoScaleRatio = CompactLogoHeight / originalHeight;
                    rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, CompactLogoHeight);
                    Transform logoPivot = child.Find("Pivot");
                    if (logoPivot != null)
                    {
                        // The ratio multiplies the current scale, so each call shrinks it further;
                        // Inject avoids a second call by reusing an existing Lanmevel child.
                        logoPivot.localScale *= logoScaleRatio;
                    }
                    continue;
                }

                if (string.Equals(child.name, "Spacing", StringComparison.OrdinalIgnoreCase))
                {
                    rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, CompactSpacingHeight);
                    continue;
                }

                MainMenuButton mmButton = child.GetComponent<MainMenuButton>();
                if (mmButton == null)
                {
                    continue;
                }

                float targetWidth;
                // Names missing from the table keep their current width, so only the height
                // changes for them.
                if (!CompactButtonWidths.TryGetValue(child.name, out targetWidth))
                {
                    targetWidth = rectTransform.sizeDelta.x;
                }

                ApplyCompactedButtonMetrics(mmButton, rectTransform, targetWidth, CompactButtonHeight);
            }
        }

        /// <summary>
        /// Uses one of two paths. When the button holds a rectTransform reference, the stored
        /// default width and font size are updated and the button's OnLocaleChanged is invoked to
        /// reapply them. Otherwise the label's font size is scaled directly.
        /// </summary>
        private static void ApplyCompactedButtonMetrics(MainMenuButton mmButton, RectTransform rectTransform, float targetWidth, float targetHeight)
        {
            // Read before the resize so the chosen path depends only on whether the reflected
            // reference is set.
            bool hasFlexibleRect = MainMenuButtonRectTransformField != null && MainMenuButtonRectTransformField.GetValue(mmButton) != null;

            rectTransform.sizeDelta = new Vector2(targetWidth, targetHeight);

            // Falls back to the first active child label when the label field could not be
            // reflected.
            TextMeshProUGUI label = MainMenuButtonLabelField != null
                ? MainMenuButtonLabelField.GetValue(mmButton) as TextMeshProUGUI
                : mmButton.GetComponentInChildren<TextMeshProUGUI>(false);

            // Per-locale font overrides are scaled on both paths, so locales with overrides shrink
            // by the same ratio as the default size.
            ScaleLocAdjustmentFontSizes(mmButton, FontScaleRatio);

            if (hasFlexibleRect)
            {
                if (MainMenuButtonDefaultWidthField != null)
                {
                    MainMenuButtonDefaultWidthField.SetValue(mmButton, targetWidth);
                }

                if (MainMenuButtonDefaultFontSizeField != null)
                {
                    object value = MainMenuButtonDefaultFontSizeField.GetValue(mmButton);
                    if (value is float storedFontSize && storedFontSize > 0f)
                    {
                        float compactedFontSize = storedFontSize * FontScaleRatio;
                        MainMenuButtonDefaultFontSizeField.SetValue(mmButton, compactedFontSize);
                    }
                }

                // Lets the button reapply its width and font from the defaults just written; the
                // null-conditional skips this when the method was not found.
                MainMenuButtonOnLocaleChangedMethod?.Invoke(mmButton, null);
                return;
            }

            // With the 84 height passed from CompactExistingLayout this check holds, so the label
            // is scaled by 0.94.
            if (label != null && rectTransform.sizeDelta.y < VanillaButtonHeight)
            {
                label.fontSize *= FontScaleRatio;
            }
        }

        /// <summary>
        /// Multiplies every positive fontSize in the button's locAdjustments array by ratio. Null
        /// entries and non-float or non-positive values are left unchanged.
        /// </summary>
        private static void ScaleLocAdjustmentFontSizes(MainMenuButton mmButton, float ratio)
        {
            if (mmButton == null || MainMenuButtonLocAdjustmentsField == null || LocAdjustmentFontSizeField == null)
            {
                return;
            }

            Array adjustments = MainMenuButtonLocAdjustmentsField.GetValue(mmButton) as Array;
            if (adjustments == null || adjustments.Length == 0)
            {
                return;
            }

            for (int i = 0; i < adjustments.Length; i++)
            {
                object adjustment = adjustments.GetValue(i);
                if (adjustment == null)
                {
                    continue;
                }

                object value = LocAdjustmentFontSizeField.GetValue(adjustment);
                if (value is not float fontSize)
                {
                    continue;
                }

                if (fontSize <= 0f)
                {
                    continue;
                }

                // Writing the entry back into the array is required when the element type is a
                // struct. GetValue returns a boxed copy, so only the box is changed until SetValue
                // copies it into the array; for a class element it rewrites the same reference.
                LocAdjustmentFontSizeField.SetValue(adjustment, fontSize * ratio);
                adjustments.SetValue(adjustment, i);
            }
        }
    }
}
