/*
 * Tracks one grid slot of a gallery page: it registers the slot's Selectable, plus the delete
 * button of a favorite slot, keeps their navigation order, and builds the spoken caption from the
 * slot's current fields. Reloads use revisions: Begin clears Ready and returns a new revision, and
 * only MarkLoaded and Complete calls with the latest one count. DisplayReady sets Ready only when
 * the slot's data checks pass, and Caption returns null until then.
 */
using LL.Naninovel.UI;
using LL.PublicModel;
using Naninovel;
using Naninovel.UI;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace AlvaVel
{
    internal sealed class AppreciationRowHandler
    {
        private readonly AppreciationPageHandler _page;
        private readonly Component _source;
        private AppreciationControlHandler _control;
        private AppreciationControlHandler _delete;
        private int _index;
        private long _revision;
        private long _loadedRevision;
        private LL_FavoriteMessage _expected;
        private int _expectedIndex;
        private bool _hasExpected;
        internal bool Ready { get; private set; }

        internal AppreciationRowHandler(AppreciationPageHandler page, Component source) { _page = page; _source = source; }

        internal void Bind()
        {
            // Order 100 holds only until SetPosition assigns the slot's place.
            _control = _page.Add(_source.GetComponent<Selectable>(), Caption, 100, row: this);
            if (_source is LL_FavoriteMessageGridSlot && _page.Owner.Read(_source, "deleteButton", out Button deleteButton))
                _delete = _page.Add(deleteButton, () => Loc.Get("gallery_delete", Caption()), 100, row: this);
        }

        internal void SetIndex(int index) { _index = index; SetPosition(index); }

        internal void SetPosition(int index)
        {
            // Row and delete button interleave: index 2 gives orders 104 and 105, so each delete
            // button follows its own row.
            if (_control != null) _control.Order = 100 + index * 2;
            if (_delete != null) _delete.Order = 101 + index * 2;
        }

        /// <summary>
        /// Rebuilds at once so the page rechecks its controls while the row is not ready.
        /// </summary>
        internal long Begin() { Ready = false; _page.Rebuild(); return ++_revision; }

        internal void ExpectFavorite(LL_FavoriteMessage message, int index)
        {
            Begin();
            _expected = message;
            _expectedIndex = index;
            _hasExpected = true;
        }

        internal void MarkLoaded(long revision) { if (revision == _revision) _loadedRevision = revision; }

        internal void Complete(long revision) { if (revision == _revision) DisplayReady(); }

        internal void DisplayReady()
        {
            if (!_page.Connected || _source == null) return;
            if (_source is LL_FavoriteMessageGridSlot favorite)
            {
                if (!favorite.HasValidData())
                {
                    Ready = false;
                    _page.Rebuild();
                    return;
                }
                // After ExpectFavorite, the slot must show the expected message and its source
                // index must equal the expected index; any mismatch keeps the row not ready.
                if (_hasExpected && (!favorite.GetCurrentMessage().Equals(_expected) ||
                    !_page.Owner.Read(favorite, "sourceDataIndex", out int sourceIndex) ||
                    sourceIndex != _expectedIndex))
                {
                    Ready = false;
                    _page.Rebuild();
                    return;
                }
            }
            // Music slots wait for MarkLoaded with the current revision; both counters start at 0,
            // so a row that was never begun passes.
            if (_source is LL_MusicGalleryGridSlot && _loadedRevision != _revision) return;
            if (_source is LL_OtherGalleryBGSlot background && background.Entry == null) return;
            if (_source is LL_OtherGalleryCharSlot character && character.Entry == null) return;
            Ready = true;
            _page.Rebuild();
        }

        /// <summary>
        /// Reads text through the owner by field name, and a failed read gives null, which the page
        /// treats as nothing to say. Image and background numbers count from 1.
        /// </summary>
        private string Caption()
        {
            if (!Ready || _source == null) return null;
            if (_source is CGGalleryGridSlot cg)
            {
                if (!_page.Owner.Read(cg, "AnyUnlocked", out bool unlocked)) return null;
                return Loc.Get("gallery_image", _index + 1, Loc.Get(unlocked ? "gallery_unlocked" : "gallery_locked"));
            }
            if (_source is LL_MusicGalleryGridSlot music)
            {
                if (!_page.Owner.Read(music, "musicNameText", out TMP_Text label)) return null;
                return Loc.Get("gallery_music", AppreciationPageHandler.Text(label), music.AuthorName);
            }
            if (_source is LL_FavoriteMessageGridSlot favorite)
            {
                if (!_page.Owner.Read(favorite, "messageText", out TMP_Text message) || !_page.Owner.Read(favorite, "authorNameText", out TMP_Text author)) return null;
                return Loc.Get("gallery_voice", AppreciationPageHandler.Text(author), AppreciationPageHandler.Text(message));
            }
            if (_source is LL_OtherGalleryBGSlot) return Loc.Get("gallery_background", _index + 1);
            if (_source is LL_OtherGalleryCharSlot charSlot && _page.Owner.Read(charSlot, "label", out TMP_Text charLabel)) return AppreciationPageHandler.Text(charLabel);
            return null;
        }
    }
}
