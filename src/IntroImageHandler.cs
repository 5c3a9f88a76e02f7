/*
 * Attaches ImageAnnouncementHandler components to intro items whose sprite name maps to a
 * localization key. Bind finds the intro player's nonpublic nested item-state type by reflection
 * and reads its Item, Root and Image fields from each state. A state of the wrong type stops the
 * whole pass. A missing item or a bad root or image skips only that entry. Any reflection or cast
 * exception is logged as one error.
 */
using System;
using System.Collections;
using System.Reflection;
using Naninovel;
using UnityEngine;
using UnityEngine.UI;

namespace AlvaVel
{
    // Binds image announcements to mapped sprites from the intro player's item states.
    internal static class IntroImageHandler
    {
        internal static bool TryGetAlternativeKey(string spriteName, out string key)
        {
            // Only one sprite name is mapped, and every other name yields false with a null key.
            key = spriteName == "Caution" ? "image_intro_caution" : null;
            return key != null;
        }

        internal static void Bind(IEnumerable states)
        {
            if (states == null) { DebugLogger.Error("intro_states_missing", "Intro image registration received no item states."); return; }
            try
            {
                // The nested type is nonpublic, so NonPublic binding is needed. Its fields are
                // then found with the default public binding.
                Type stateType = typeof(LLIntroSequencePlayer).GetNestedType("TimelineItemState", BindingFlags.NonPublic);
                if (stateType == null) { DebugLogger.Error("intro_state_type_missing", "Verified TimelineItemState type is unavailable."); return; }
                FieldInfo itemField = stateType.GetField("Item");
                FieldInfo rootField = stateType.GetField("Root");
                FieldInfo imageField = stateType.GetField("Image");
                if (itemField == null || rootField == null || imageField == null) { DebugLogger.Error("intro_state_fields_missing", "Verified intro Item, Root, or Image field is unavailable."); return; }
                foreach (object state in states)
                {
                    if (state == null || state.GetType() != stateType) { DebugLogger.Error("intro_state_invalid", "Intro item state has an unexpected runtime type."); return; }
                    LLIntroSequence.Item item = (LLIntroSequence.Item)itemField.GetValue(state);
                    if (item == null) { DebugLogger.Error("intro_item_missing", "Intro item state contains no source item."); continue; }
                    string key;
                    // Items that are not images, have no sprite, or have an unmapped name are
                    // skipped silently, without an error.
                    if (item.Kind != LLIntroSequence.ItemKind.Image || item.Sprite == null || !TryGetAlternativeKey(item.Sprite.name, out key)) continue;
                    GameObject root = (GameObject)rootField.GetValue(state); Image image = (Image)imageField.GetValue(state);
                    // The root must still be inactive, so that Configure runs before the handler's
                    // first OnEnable starts its delay.
                    if (root == null || image == null || root.activeSelf) { DebugLogger.Error("intro_image_binding_invalid", "Mapped intro image lacks its inactive root or Image component."); continue; }
                    ImageAnnouncementHandler handler = root.AddComponent<ImageAnnouncementHandler>();
                    handler.Configure(item.Sprite, image, key);
                    Main.Log.LogInfo("Image alternative bound to intro sprite '" + item.Sprite.name + "'.");
                }
            }
            catch (Exception exception)
            {
                // The log gets the full exception text, while the spoken message carries only the
                // code.
                DebugLogger.Error("intro_image_binding_failed", "Intro image API binding failed: " + exception);
            }
        }
    }
}
