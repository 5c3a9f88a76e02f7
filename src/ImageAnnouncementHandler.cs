/*
 * Each handler waits two realtime seconds after being enabled, then speaks a localized description
 * if its Image still shows the sprite it was configured with. The static _pending set tracks every
 * handler with a running wait, so CancelAll can stop them together. While waiting, each handler
 * also subscribes Cancel to Engine.OnDestroyed. Disabling, destroying or engine teardown stops the
 * wait and unsubscribes.
 */
using System.Collections;
using System.Collections.Generic;
using Naninovel;
using UnityEngine;
using UnityEngine.UI;

namespace AlvaVel
{
    // Announces the alternative text of a verified displayed sprite once, two seconds after activation.
    public sealed class ImageAnnouncementHandler : MonoBehaviour
    {
        private static readonly HashSet<ImageAnnouncementHandler> _pending = new HashSet<ImageAnnouncementHandler>();

        private Sprite _sprite;
        private Image _image;
        private string _key;
        private Coroutine _announcement;

        internal void Configure(Sprite sprite, Image image, string key)
        {
            _sprite = sprite; _image = image; _key = key;
        }

        /// <summary>
        /// Fails and logs if Configure never ran or the Image now shows another sprite.
        /// </summary>
        private bool Validate()
        {
            if (_sprite == null || _image == null || string.IsNullOrEmpty(_key))
            {
                DebugLogger.Error("image_alternative_unconfigured", "Image alternative callback has incomplete source binding.");
                return false;
            }
            if (_image.sprite != _sprite)
            {
                DebugLogger.Error("image_alternative_mismatch", "Displayed sprite differs from the verified image alternative source.");
                return false;
            }
            return true;
        }

        private void OnEnable()
        {
            // Cancel runs first, so enabling again restarts the delay instead of stacking a second
            // wait or event subscription.
            Cancel();
            if (!Validate()) return;
            Main.Log.LogInfo("[IMAGE] event=ENABLED sprite='" + _sprite.name + "' delaySeconds=2 alternative='" + _key + "'");
            _pending.Add(this);
            Engine.OnDestroyed += Cancel;
            _announcement = StartCoroutine(AnnounceAfterDelay());
        }

        private IEnumerator AnnounceAfterDelay()
        {
            yield return new WaitForSecondsRealtime(2f);
            _announcement = null; _pending.Remove(this); Engine.OnDestroyed -= Cancel;
            // Checked again after the wait, because the sprite may have been swapped or the object
            // disabled meanwhile.
            if (!isActiveAndEnabled || !Validate()) yield break;
            Main.Log.LogInfo("[IMAGE] event=ANNOUNCED sprite='" + _sprite.name + "' alternative='" + _key + "'");
            ScreenReader.Say(Loc.Get(_key));
        }
        private void OnDisable() { Cancel(); }
        private void OnDestroy() { Cancel(); }
        private void Cancel()
        {
            if (_announcement != null) StopCoroutine(_announcement);
            _announcement = null; _pending.Remove(this); Engine.OnDestroyed -= Cancel;
        }

        internal static void CancelAll()
        {
            // Iterates over a copy because Cancel removes entries from _pending.
            foreach (ImageAnnouncementHandler handler in new List<ImageAnnouncementHandler>(_pending)) handler.Cancel();
        }
    }
}
