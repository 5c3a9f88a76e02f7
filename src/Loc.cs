/*
 * Holds every spoken message of the plugin as a key mapped to four translations, and picks one
 * translation by the active language. Initialize checks the table and resets the language to
 * Chinese. SelectLocale later compares the game's locale string with the configuration's four
 * locale fields and switches the language. Get looks up a key, takes the translation at the
 * current language's index and fills its placeholders. The language is one static field shared by
 * all callers, so a locale change affects every later Get at once, including messages built by
 * other classes.
 */
using System.Collections.Generic;
using Naninovel;

namespace AlvaVel
{
    internal static class Loc
    {
        /// <summary>
        /// Declaration order fixes each language's index into every translation array: Chinese 0,
        /// TraditionalChinese 1, English 2, Japanese 3. Reordering these members or the array
        /// entries changes which language is spoken.
        /// </summary>
        private enum Language
        {
            Chinese,
            TraditionalChinese,
            English,
            Japanese
        }
        /// <summary>
        /// Current language read by Get. It starts as Chinese, both as the enum default and through
        /// Initialize, and afterwards changes only in SelectLocale.
        /// </summary>
        private static Language _language;

        /// <summary>
        /// Each value must hold exactly one string per Language member, in enum order, which
        /// Initialize enforces. Templates use composite formatting. For example, {1:P0} in
        /// settings_slider renders a fraction as a whole percentage, so 0.25 reads as 25 percent,
        /// with the sign placed by the current culture. A template whose highest placeholder index
        /// is not below the number of values passed makes Get throw. backlog_empty uses {1} without
        /// {0}, so its caller still has to pass two values.
        /// </summary>
        private static readonly Dictionary<string, string[]> _messages =
            new Dictionary<string, string[]>
            {
                { "title_open", new[] { "主菜单。{0}；{1}。{2}", "主選單。{0}；{1}。{2}", "Main menu. {0}. {1}. {2}", "メインメニュー。{0}。{1}。{2}" } },
                { "image_title_copyright", new[] { "Copyright by 铃墨文化 2025.", "Copyright by 鈴墨文化 2025.", "Copyright by 铃墨文化 2025.", "Copyright by 铃墨文化 2025." } },
                { "gallery_content", new[] { "{0}", "{0}", "{0}", "{0}" } },
                { "gallery_open", new[] { "{0}。{1}", "{0}。{1}", "{0}. {1}", "{0}。{1}" } },
                { "gallery_image", new[] { "画像{0}，{1}", "畫像{0}，{1}", "Image {0}, {1}", "画像{0}、{1}" } },
                { "gallery_movie", new[] { "影像{0}", "影像{0}", "Movie {0}", "映像{0}" } },
                { "gallery_background", new[] { "背景{0}", "背景{0}", "Background {0}", "背景{0}" } },
                { "gallery_unlocked", new[] { "已解锁", "已解鎖", "unlocked", "解放済み" } },
                { "gallery_locked", new[] { "未解锁", "未解鎖", "locked", "未解放" } },
                { "gallery_viewer", new[] { "画像差分{0}，共{1}张。回车查看下一张或返回。", "畫像差分{0}，共{1}張。Enter查看下一張或返回。", "Image variant {0} of {1}. Enter for next image or return.", "画像差分{0}、全{1}枚。Enterで次の画像または戻る。" } },
                { "gallery_voice", new[] { "{0}。{1}", "{0}。{1}", "{0}. {1}", "{0}。{1}" } },
                { "gallery_delete", new[] { "{0}。删除", "{0}。刪除", "{0}. Delete", "{0}。削除" } },
                { "gallery_music", new[] { "{0}。{1}", "{0}。{1}", "{0}. {1}", "{0}。{1}" } },
                { "gallery_progress", new[] { "播放进度，{0:P0}，滑块", "播放進度，{0:P0}，滑桿", "Playback position, {0:P0}, slider", "再生位置、{0:P0}、スライダー" } },
                { "image_gallery_liu", new[] { "刘佳音", "劉佳音", "刘佳音", "刘佳音" } },
                { "image_gallery_jiang", new[] { "江晓音", "江曉音", "江晓音", "江晓音" } },
                { "image_gallery_dong", new[] { "东乐", "東樂", "东乐", "东乐" } },
                { "image_gallery_other", new[] { "其他画像", "其他畫像", "Other images", "その他の画像" } },
                { "image_gallery_all", new[] { "全部画像", "全部畫像", "All images", "すべての画像" } },
                { "image_gallery_movies", new[] { "全部影像", "全部影像", "All movies", "すべての映像" } },
                { "image_music_previous", new[] { "上一首", "上一首", "Previous track", "前の曲" } },
                { "image_music_play", new[] { "播放", "播放", "Play", "再生" } },
                { "image_music_pause", new[] { "暂停", "暫停", "Pause", "一時停止" } },
                { "image_music_stop", new[] { "停止", "停止", "Stop", "停止" } },
                { "image_music_next", new[] { "下一首", "下一首", "Next track", "次の曲" } },
                { "save_load_open", new[] { "{0}。{1}。{2}", "{0}。{1}。{2}", "{0}. {1}. {2}", "{0}。{1}。{2}" } },
                { "save_load_page_number", new[] { "第{0}页", "第{0}頁", "Page {0}", "{0}ページ" } },
                { "image_save_load_quick_page", new[] { "快速存档页", "快速存檔頁", "Quick saves", "クイックセーブ" } },
                { "image_save_load_auto_page", new[] { "自动存档页", "自動存檔頁", "Auto saves", "オートセーブ" } },
                { "image_save_load_delete", new[] { "删除", "刪除", "Delete", "削除" } },
                { "save_load_slot_empty", new[] { "存档位{0}，空。", "存檔位{0}，空。", "Slot {0}, empty.", "スロット{0}、空。" } },
                { "save_load_slot_occupied", new[] { "存档位{0}，{1}。", "存檔位{0}，{1}。", "Slot {0}, {1}.", "スロット{0}、{1}。" } },
                { "save_load_version", new[] { "{0}版本：{1}。", "{0}版本：{1}。", "{0} Version: {1}.", "{0}バージョン：{1}。" } },
                { "save_load_locked", new[] { "{0}已锁定。", "{0}已鎖定。", "{0} Locked.", "{0}ロック済み。" } },
                { "save_load_delete", new[] { "{0}{1}，按钮。", "{0}{1}，按鈕。", "{0} {1}, button.", "{0}{1}、ボタン。" } },
                { "backlog_open", new[] { "{0}条记录。{1}", "{0}筆記錄。{1}", "{0} records. {1}", "{0}件の記録。{1}" } },
                { "backlog_empty", new[] { "当前没有记录。{1}", "目前沒有記錄。{1}", "No records. {1}", "記録はありません。{1}" } },
                { "backlog_record", new[] { "{0}。{1}", "{0}。{1}", "{0}. {1}", "{0}。{1}" } },
                { "backlog_favorite", new[] { "{0}，{1}，复选框。", "{0}，{1}，核取方塊。", "{0}, {1}, checkbox.", "{0}、{1}、チェックボックス。" } },
                { "confirmation_open", new[] { "{0}。{1}", "{0}。{1}", "{0}. {1}", "{0}。{1}" } },
                { "image_confirmation_confirm", new[] { "确认", "確認", "Confirm", "確認" } },
                { "image_confirmation_cancel", new[] { "取消", "取消", "Cancel", "キャンセル" } },
                { "phone_empty", new[] { "当前没有手机消息。", "目前沒有手機訊息。", "No phone messages.", "メッセージはありません。" } },
                { "phone_first", new[] { "已到第一条消息。", "已到第一則訊息。", "First message reached.", "最初のメッセージです。" } },
                { "phone_last", new[] { "已到最后一条消息。", "已到最後一則訊息。", "Last message reached.", "最後のメッセージです。" } },
                { "image_phone_question", new[] { "表情：疑惑，头顶问号。", "表情：疑惑，頭頂問號。", "Sticker: puzzled, with a question mark.", "スタンプ：頭上に疑問符。" } },
                { "image_phone_angry", new[] { "表情：生气，头顶火焰。", "表情：生氣，頭頂火焰。", "Sticker: angry, with a flame.", "スタンプ：怒り、頭上に炎。" } },
                { "image_phone_tears", new[] { "表情：眼中含泪。", "表情：眼中含淚。", "Sticker: tearful eyes.", "スタンプ：涙ぐんだ目。" } },
                { "image_phone_thank", new[] { "表情：谢谢。", "表情：謝謝。", "Sticker: thank you.", "スタンプ：ありがとう。" } },
                { "image_phone_sorry", new[] { "表情：对不起。", "表情：對不起。", "Sticker: sorry.", "スタンプ：ごめんなさい。" } },
                { "image_phone_ok", new[] { "表情：好的，OK。", "表情：好的，OK。", "Sticker: okay, OK.", "スタンプ：了解、OK。" } },
                { "story_text", new[] { "{0}", "{0}", "{0}", "{0}" } },
                { "story_named_text", new[] { "{0}。{1}", "{0}。{1}", "{0}. {1}", "{0}。{1}" } },
                { "story_choice_open", new[] { "{0}个选项，请选择。{1}", "{0}個選項，請選擇。{1}", "{0} choices. Please choose. {1}", "{0}件の選択肢。選んでください。{1}" } },
                { "story_no_control", new[] { "当前没有可用的剧情按钮。", "目前沒有可用的劇情按鈕。", "No story controls are available.", "操作できるボタンがありません。" } },
                { "story_choose_control", new[] { "请先用方括号浏览一个可用按钮。", "請先用方括號瀏覽可用按鈕。", "First browse an available control with the bracket keys.", "まず角括弧キーでボタンを選んでください。" } },
                { "story_control_state", new[] { "{0}，{1}", "{0}，{1}", "{0}, {1}", "{0}、{1}" } },
                { "story_state_on", new[] { "已开启", "已開啟", "on", "オン" } },
                { "story_state_off", new[] { "已关闭", "已關閉", "off", "オフ" } },
                { "image_story_quick_save", new[] { "快速存档", "快速存檔", "Quick save", "クイックセーブ" } },
                { "image_story_quick_load", new[] { "快速读档", "快速讀檔", "Quick load", "クイックロード" } },
                { "image_story_save", new[] { "存档", "存檔", "Save", "セーブ" } },
                { "image_story_load", new[] { "读档", "讀檔", "Load", "ロード" } },
                { "image_story_auto", new[] { "自动", "自動", "Auto", "オート" } },
                { "image_story_skip", new[] { "快进", "快進", "Skip", "スキップ" } },
                { "image_story_history", new[] { "历史记录", "歷史記錄", "History", "履歴" } },
                { "image_story_hide", new[] { "隐藏文本框", "隱藏文字框", "Hide text window", "テキスト非表示" } },
                { "image_story_replay", new[] { "重播语音", "重播語音", "Replay voice", "ボイス再生" } },
                { "image_settings_fullscreen", new[] { "显示模式，全屏模式", "顯示模式，全螢幕模式", "Display mode, full screen", "表示モード、フルスクリーン" } },
                { "image_settings_window", new[] { "显示模式，窗口模式", "顯示模式，視窗模式", "Display mode, windowed", "表示モード、ウィンドウ" } },
                { "image_settings_skip_all", new[] { "快进模式，全部文本", "快進模式，全部文字", "Skip mode, all text", "スキップ、すべてのテキスト" } },
                { "image_settings_skip_read", new[] { "快进模式，已读文本", "快進模式，已讀文字", "Skip mode, read text", "スキップ、既読テキスト" } },
                { "image_settings_music", new[] { "音量调节，音乐", "音量調節，音樂", "Volume, music", "音量、音楽" } },
                { "image_settings_sfx", new[] { "音量调节，音效", "音量調節，音效", "Volume, sound effects", "音量、効果音" } },
                { "image_settings_voice", new[] { "音量调节，语音", "音量調節，語音", "Volume, voices", "音量、ボイス" } },
                { "image_settings_message_speed", new[] { "文本速度，正常时", "文字速度，正常時", "Text speed, normal", "テキスト速度、通常時" } },
                { "image_settings_auto_speed", new[] { "文本速度，自动时", "文字速度，自動時", "Text speed, auto", "テキスト速度、オート時" } },
                { "image_settings_reset", new[] { "重置设置", "重設設定", "Reset settings", "設定をリセット" } },
                { "image_settings_title", new[] { "标题", "標題", "Title", "タイトル" } },
                { "image_settings_shortcuts", new[] { "快捷键一览", "快捷鍵一覽", "Shortcuts", "ショートカット一覧" } },
                { "settings_selected", new[] { "已选中", "已選取", "selected", "選択済み" } },
                { "settings_unselected", new[] { "未选中", "未選取", "not selected", "未選択" } },
                { "settings_toggle", new[] { "{0}，{1}，单选项。", "{0}，{1}，單選項。", "{0}, {1}, radio option.", "{0}、{1}、ラジオボタン。" } },
                { "settings_slider", new[] { "{0}，{1:P0}，滑块。", "{0}，{1:P0}，滑桿。", "{0}, {1:P0}, slider.", "{0}、{1:P0}、スライダー。" } },
                { "settings_button", new[] { "{0}，按钮。", "{0}，按鈕。", "{0}, button.", "{0}、ボタン。" } },
                { "settings_reset_executed", new[] { "重置操作已执行。", "重設操作已執行。", "Reset action executed.", "リセット操作を実行しました。" } },
                { "image_settings_shortcut_content", new[] { "快捷键一览。快速存档 F1；快速读档 F2；存档 F3；读档 F4；设定 F5；自动 F6；消除讯息视窗 F7；记录 F8 或上方向键；播放语音 F9；语音收藏 F10；讯息快进 Ctrl；前进到下一个讯息 Enter、Space 或下方向键。{0}", "快捷鍵一覽。快速存檔 F1；快速讀檔 F2；存檔 F3；讀檔 F4；設定 F5；自動 F6；消除訊息視窗 F7；記錄 F8 或上方向鍵；播放語音 F9；語音收藏 F10；訊息快進 Ctrl；前進到下一個訊息 Enter、Space 或下方向鍵。{0}", "Shortcuts. Quick save F1; quick load F2; save F3; load F4; settings F5; auto F6; hide message window F7; history F8 or Up; play voice F9; favorite voice F10; fast-forward Ctrl; next message Enter, Space or Down. {0}", "ショートカット一覧。クイックセーブ F1、クイックロード F2、セーブ F3、ロード F4、設定 F5、オート F6、メッセージ非表示 F7、履歴 F8 または上矢印、ボイス再生 F9、ボイスコレクション F10、早送り Ctrl、次のメッセージ Enter、Space または下矢印。{0}" } },
                { "image_title_start", new[] { "开始游戏", "開始遊戲", "Start game", "ゲーム開始" } },
                { "image_title_load", new[] { "读取存档", "讀取存檔", "Load game", "ロード" } },
                { "image_title_settings", new[] { "游戏设置", "遊戲設定", "Game settings", "ゲーム設定" } },
                { "image_title_extra", new[] { "鉴赏模式", "鑑賞模式", "Extra mode", "鑑賞モード" } },
                { "image_title_exit", new[] { "退出游戏", "退出遊戲", "Exit game", "ゲーム終了" } },
                { "image_title_gallery", new[] { "画像鉴赏", "畫像鑑賞", "Image gallery", "画像鑑賞" } },
                { "image_title_voice", new[] { "语音收藏", "語音收藏", "Favorite voices", "ボイスコレクション" } },
                { "image_title_music", new[] { "音乐鉴赏", "音樂鑑賞", "Music gallery", "音楽鑑賞" } },
                { "image_title_back", new[] { "返回", "返回", "Back", "戻る" } },
                { "image_intro_caution", new[] {
                    "注意。本作品内容纯属虚构。本作中登场的人名、地名、团体全为虚构内容，与任何现实实体无关。", "注意。本作品內容純屬虛構。本作中登場的人名、地名、團體全為虛構內容，與任何現實實體無關。", "Notice. This work is entirely fictional. The people, places, and organizations appearing in it are fictional and unrelated to any real-world entities.", "注意。この作品の内容はすべてフィクションです。登場する人名、地名、団体はすべて架空のものであり、実在するいかなるものとも関係ありません。"
                } },
                { "mod_loaded", new[] { "声韵之恋无障碍模组已加载。", "聲韻之戀無障礙模組已載入。", "DormeVio accessibility mod loaded.", "声韵之恋のアクセシビリティ mod を読み込みました。" } },
                { "error", new[] { "无障碍模组出错，代码：{0}。详细信息已写入日志。", "無障礙模組發生錯誤，代碼：{0}。詳細資訊已寫入日誌。", "Accessibility error: {0}. Details are in the log.", "アクセシビリティエラー：{0}。詳細はログに記録されています。" } },
                { "debug_on", new[] { "调试日志已开启。", "偵錯日誌已開啟。", "Debug logging enabled.", "デバッグログを有効にしました。" } },
                { "debug_off", new[] { "调试日志已关闭。", "偵錯日誌已關閉。", "Debug logging disabled.", "デバッグログを無効にしました。" } },
                { "unsupported_locale", new[] { "模组尚不支持当前提示语言：{0}。", "模組尚不支援目前提示語言：{0}。", "Plugin messages do not support the current locale: {0}.", "現在の言語の mod メッセージは未対応です：{0}。" } }
            };
        /// <summary>
        /// Must run before the first Get. Main.Awake calls it right after publishing the logger. It
        /// resets the language and walks the whole table once.
        /// </summary>
        internal static void Initialize()
        {
            _language = Language.Chinese;
            foreach (KeyValuePair<string, string[]> message in _messages)
            {
                // Compares against the count of enum members, four here. An entry with three or
                // five strings stops startup here instead of being indexed wrongly later.
                if (message.Value.Length != System.Enum.GetValues(typeof(Language)).Length)
                {
                    // The exception names the key and propagates out of Main.Awake. As a result,
                    // the screen reader is not initialized, no handler is attached and the loaded
                    // message is never spoken.
                    throw new System.InvalidOperationException(
                        "Incomplete localization resource: " + message.Key);
                }
            }
        }
        /// <summary>
        /// Looks up the template for the key in the current language and formats it with the given
        /// values. An unknown key throws KeyNotFoundException from the dictionary indexer. Example:
        /// with English active, Get("save_load_slot_empty", 3) yields "Slot 3, empty.", while with
        /// Japanese active it yields the fourth array entry filled with 3.
        /// </summary>
        internal static string Get(string key, params object[] values)
        {
            // CurrentCulture only drives number and percent formatting. The choice of translation
            // comes solely from _language.
            return string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                _messages[key][(int)_language],
                values);
        }

        /// <summary>
        /// Maps the game's locale string to a Language by exact equality with the configuration's
        /// locale fields. The fields are checked in the order Chinese, Chinese_TW, English,
        /// Japanese, and the first equal field wins.
        /// </summary>
        internal static void SelectLocale(string locale, LL_UniversalConfiguration configuration)
        {
            // A null or empty locale is logged as an error, and the current language is kept.
            if (string.IsNullOrEmpty(locale))
            {
                DebugLogger.Error("locale_missing", "Game locale is empty.");
                return;
            }

            if (locale == configuration.Chinese)
            {
                _language = Language.Chinese;
            }
            else if (locale == configuration.Chinese_TW)
            {
                _language = Language.TraditionalChinese;
            }
            else if (locale == configuration.English)
            {
                _language = Language.English;
            }
            else if (locale == configuration.Japanese)
            {
                _language = Language.Japanese;
            }
            else
            {
                // On no match the language stays as it was. The warning below is therefore spoken
                // in the previous language, for example in Chinese right after startup, and the
                // success log further down is skipped.
                Main.Log.LogError("Unsupported game locale for plugin messages: " + locale);
                ScreenReader.Say(Get("unsupported_locale", locale));
                return;
            }

            // Reached only when one of the four branches has set the language.
            Main.Log.LogInfo("Plugin message locale selected from game configuration: " + locale);
        }
    }
}
