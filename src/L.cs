/*
 * Translates interface strings by using the exact Vietnamese text as the lookup key. T finds that
 * text in a dictionary built once, on first use, from TABLE and returns the English or Chinese
 * column chosen by Ui; F does the same and then fills in placeholders. Ui is shared static state
 * that every lookup reads, so a change takes effect on the next call. Set is the path that
 * normalizes a code through Norm, stores it and raises Changed, and it does so only when the value
 * really differs. NativeName and ZhName are separate label helpers: the first gives each interface
 * language's own name, and the second maps a wider set of language codes to Chinese names without
 * reading Ui.
 */
using System;
using System.Collections.Generic;

namespace Fenlator
{
    /// <summary>
    /// Giao diện đa ngôn ngữ. Bản gốc là tiếng Việt, phần lớn chuỗi giao diện được viết thẳng
    /// trong mã nguồn bằng tiếng Việt; bảng dịch TABLE map tiếng Việt -> {tiếng Anh, tiếng Trung}.
    /// Nếu một chuỗi chưa có bản dịch thì trả về nguyên văn tiếng Việt.
    /// </summary>
    static class L
    {
        /// <summary>
        /// Current interface language, read by T on every call. Set only ever stores "en", "vi" or
        /// "zh" here, because it passes the code through Norm first. Assigning the field directly
        /// skips that normalization and does not raise Changed. T treats any value other than "vi"
        /// or "zh" as English: with Ui = "fr", T("Lưu") returns "Save".
        /// </summary>
        public static string Ui = "en";            // đang dùng ngôn ngữ nào cho giao diện

        /// <summary>Bắn sau khi đổi ngôn ngữ.</summary>
        public static event Action Changed;

        /// <summary>
        /// Exactly the three values Norm can return, in the order en, vi, zh. A code taken from
        /// this array round-trips through Norm and Set unchanged.
        /// </summary>
        public static readonly string[] Codes = { "en", "vi", "zh" };

        /// <summary>Mỗi dòng: {tiếng Việt, tiếng Anh, tiếng Trung}.</summary>
        static readonly string[][] TABLE = {
            new[]{"Cần kèm Ctrl, Alt hoặc Shift","Must include Ctrl, Alt or Shift","需包含 Ctrl、Alt 或 Shift"},
            new[]{"Bấm tổ hợp phím… (Esc để huỷ)","Press a key combination… (Esc to cancel)","请按组合键…（Esc 取消）"},
            new[]{"Chưa đặt","Not set","未设置"},
            new[]{"Chung","General","常规"},
            new[]{"Ngôn ngữ & phím tắt","Languages & hotkeys","语言和快捷键"},
            new[]{"Văn phong","Writing style","文风"},
            new[]{"Từ điển riêng","Glossary","自定义词典"},
            new[]{"Lịch sử","History","历史记录"},
            new[]{"Giới thiệu","About","关于"},
            new[]{"Ủng hộ & góp ý","Support & feedback","支持与反馈"},
            new[]{"Tạm dừng","Paused","已暂停"},
            new[]{"Đang hoạt động","Running","运行中"},
            new[]{"Chưa có mã QR","No QR code yet","暂无二维码"},
            new[]{"Miễn phí","Free","免费"},
            new[]{"Không quảng cáo","No ads","无广告"},
            new[]{"Dữ liệu chỉ lưu trên máy bạn","Data stays on your PC","数据只保存在你的电脑上"},
            new[]{"số tài khoản","account number","账号"},
            new[]{"nội dung chuyển khoản","transfer note","转账备注"},
            new[]{"Sao chép số tài khoản","Copy account number","复制账号"},
            new[]{"Lưu ảnh mã QR","Save QR image","保存二维码图片"},
            new[]{"Quét bằng app ngân hàng, MoMo, ZaloPay","Scan with any banking app, MoMo, ZaloPay","用银行 App、MoMo、ZaloPay 扫码"},
            new[]{"CHỦ TÀI KHOẢN","ACCOUNT HOLDER","收款人"},
            new[]{"SỐ TÀI KHOẢN","ACCOUNT NUMBER","账号"},
            new[]{"NỘI DUNG CHUYỂN KHOẢN (TUỲ CHỌN)","TRANSFER NOTE (OPTIONAL)","转账备注（可选）"},
            new[]{"Chưa có từ nào. Bấm “+ Thêm từ” để bắt đầu.","No terms yet. Click “+ Add term” to start.","还没有词条。点击“+ 添加词条”开始。"},
            new[]{"Từ gốc","Source term","原文"},
            new[]{"Dịch thành","Translate as","译为"},
            new[]{"Ngôn ngữ","Language","语言"},
            new[]{"Ghi chú","Note","备注"},
            new[]{"Chưa có lần dịch nào.","No translations yet.","还没有翻译记录。"},
            new[]{" ✓ sửa"," ✓ fixed"," ✓ 已校对"},
            new[]{"[Ảnh] ","[Image] ","[图片] "},
            new[]{"Tất cả","All","全部"},
            new[]{"Từ gốc,Dịch thành,Ngôn ngữ,Ghi chú","Source,Translation,Language,Note","原文,译文,语言,备注"},
            // Donate.ShareText
            new[]{"Fenlator: bôi đen chữ rồi bấm phím tắt là dịch 2 chiều Việt ⇄ Anh/Trung/Nhật/Hàn và sửa chính tả ngay trong Zalo, WeChat, Messenger, Facebook. Dùng Google Gemini, miễn phí.",
                  "Fenlator: select text and press a hotkey to translate both ways (Vietnamese ⇄ English/Chinese/Japanese/Korean) and fix spelling right inside Zalo, WeChat, Messenger, Facebook. Powered by Google Gemini, free.",
                  "Fenlator：选中文字后按快捷键，即可在 Zalo、微信、Messenger、Facebook 里双向翻译（越南语 ⇄ 英/中/日/韩）并纠正拼写。基于 Google Gemini，免费。"},
            // Donate.FeedbackMailto
            new[]{"Góp ý Fenlator {0}","Fenlator {0} feedback","Fenlator {0} 反馈"},
            new[]{"Nội dung góp ý / lỗi gặp phải:","Your feedback / the problem you ran into:","反馈内容 / 遇到的问题："},
            // Gemini
            new[]{"Quá thời gian chờ","Timed out","等待超时"},
            new[]{"AI trả về chữ bị lỗi ({0})","The AI returned garbled text ({0})","AI 返回了乱码（{0}）"},
            new[]{"Chưa chọn model AI nào","No AI model selected","未选择任何 AI 模型"},
            new[]{"API key đã hết lượt miễn phí hôm nay ở model chính, các model dự phòng thì Google đang quá tải. Thử lại sau ít phút",
                  "Your API key has used up today's free quota on the main model, and Google is overloaded on the backup models. Try again in a few minutes",
                  "API key 今天的主模型免费额度已用完，备用模型则因 Google 过载暂时不可用。请几分钟后再试"},
            new[]{"API key đã hết lượt miễn phí hôm nay (lượt sẽ có lại vào khoảng 14–15 giờ chiều giờ Việt Nam)",
                  "Your API key has used up today's free quota (it resets around 2–3 PM Vietnam time)",
                  "API key 今天的免费额度已用完（约越南时间下午 2–3 点恢复）"},
            new[]{"Google Gemini đang quá tải, phản hồi rất chậm. Thử lại sau ít phút",
                  "Google Gemini is overloaded and responding very slowly. Try again in a few minutes",
                  "Google Gemini 当前过载，响应很慢。请几分钟后再试"},
            new[]{"Gửi quá nhanh, hết lượt miễn phí trong phút này. Đợi khoảng 1 phút rồi thử lại",
                  "Too many requests, this minute's free quota is used up. Wait about 1 minute and try again",
                  "请求过快，本分钟的免费额度已用完。请等约 1 分钟后再试"},
            new[]{"Không dịch được, thử lại nhé","Couldn't translate, please try again","翻译失败，请重试"},
            new[]{"AI không trả kết quả (bị chặn: {0})","The AI returned nothing (blocked: {0})","AI 没有返回结果（被拦截：{0}）"},
            new[]{"AI không trả kết quả","The AI returned nothing","AI 没有返回结果"},
            new[]{"AI không trả kết quả ({0})","The AI returned nothing ({0})","AI 没有返回结果（{0}）"},
            new[]{"AI trả về rỗng","The AI returned an empty answer","AI 返回了空内容"},
            new[]{"Chưa nhập key","No key entered","未输入 key"},
            new[]{"Key hợp lệ","Key is valid","Key 有效"},
            new[]{"Key không hợp lệ","Invalid key","Key 无效"},
            new[]{"API key đã hết lượt miễn phí hôm nay cho model {0}","Your API key has used up today's free quota for model {0}","API key 今天在模型 {0} 上的免费额度已用完"},
            new[]{"Gửi quá nhanh, đợi khoảng 1 phút rồi thử lại","Too many requests, wait about 1 minute and try again","请求过快，请等约 1 分钟后再试"},
            new[]{"Model \"{0}\" không tồn tại, chọn model khác trong Cài đặt","Model \"{0}\" doesn't exist, choose another model in Settings","模型“{0}”不存在，请在设置中选择其他模型"},
            new[]{"API key không hợp lệ, kiểm tra lại trong Cài đặt","Invalid API key, check it in Settings","API key 无效，请在设置中检查"},
            new[]{"Google Gemini đang quá tải (model {0}), thử lại sau ít phút","Google Gemini is overloaded (model {0}), try again in a few minutes","Google Gemini 过载（模型 {0}），请几分钟后再试"},
            new[]{"Lỗi {0}: {1}","Error {0}: {1}","错误 {0}：{1}"},
            new[]{"Quá thời gian chờ (mạng chậm hoặc Google đang quá tải)","Timed out (slow network or Google is overloaded)","等待超时（网络慢或 Google 过载）"},
            new[]{"Không có mạng hoặc không kết nối được tới Google","No internet, or can't connect to Google","没有网络，或无法连接到 Google"},
            new[]{"Lỗi kết nối bảo mật tới Google (kiểm tra ngày giờ máy tính)","Secure connection to Google failed (check your PC's date and time)","与 Google 的安全连接失败（请检查电脑的日期和时间）"},
            new[]{"Kết nối tới Google bị ngắt giữa chừng (mạng chập chờn hoặc phần mềm diệt virus/VPN chặn), thử lại nhé","The connection to Google dropped (unstable network, or antivirus/VPN blocking it), please try again","与 Google 的连接中断（网络不稳定，或被杀毒软件/VPN 拦截），请重试"},
            new[]{"Lỗi mạng: ","Network error: ","网络错误："},
            new[]{"Máy không có bộ đọc giọng nói","This PC has no text-to-speech engine","这台电脑没有语音朗读引擎"},
            new[]{"Máy chưa cài giọng đọc {0} (Cài đặt Windows > Thời gian & ngôn ngữ > Giọng nói)","No {0} voice installed (Windows Settings > Time & language > Speech)","未安装{0}语音（Windows 设置 > 时间和语言 > 语音）"},
            new[]{"Không đọc được: ","Couldn't read aloud: ","无法朗读："},
            // TranslatePopup
            new[]{"Sao chép","Copy","复制"},
            new[]{"Đọc to","Read aloud","朗读"},
            new[]{"Thay chữ","Replace text","替换文字"},
            new[]{"Trả lời","Reply","回复"},
            new[]{" · đã sửa chính tả & ngữ pháp"," · spelling & grammar fixed"," · 已纠正拼写和语法"},
            new[]{" (từ ảnh)"," (from image)","（来自图片）"},
            new[]{"Tự động ({0})","Auto ({0})","自动（{0}）"},
            new[]{"Kéo để di chuyển hộp dịch","Drag to move the translation box","拖动以移动翻译框"},
            new[]{"Mỗi cặp có 2 đầu: bên trái là tiếng của bạn, bên phải là tiếng của người đang chat với bạn. Bôi đen chữ bên này rồi bấm phím → dịch sang bên kia. Chữ tiếng khác → dịch sang tiếng bên trái.",
                  "Each pair has two sides: your language on the left, the language of the person you're chatting with on the right. Select text in one and press the keys to translate it into the other. Text in any other language is translated into the left one.",
                  "每组快捷键有两端：左边是你的语言，右边是聊天对象的语言。选中一边的文字后按快捷键，即翻译成另一边；其他语言的文字会翻译成左边的语言。"},
            new[]{"Tiếng của bạn","Your language","你的语言"},
            new[]{"Bôi đen chữ bạn gõ trong ô nhập (tiếng Việt, tiếng Anh hay tiếng gì cũng được) rồi bấm phím → dịch sang ngôn ngữ đã chọn và thay luôn. Bôi đen tin nhắn người khác viết bằng ngôn ngữ đó → hiện bản dịch sang tiếng của bạn.",
                  "Select text you typed in the input box (Vietnamese, English or any language) and press the keys: it is translated into the chosen language and replaced. Select a message someone wrote in that language: a box shows it translated into your language.",
                  "在输入框中选中你输入的文字（越南语、英语或任何语言）后按快捷键：翻译成所选语言并直接替换。选中别人用该语言写的消息：弹出翻译成你的语言的结果。"},
            new[]{"Dịch sang","Translate into","翻译成"},
            new[]{"Đang viết lại…","Rewriting…","正在改写…"},
            new[]{"Đã viết lại bằng {0} (Ctrl+Z để lấy lại câu cũ)","Rewritten in {0} (Ctrl+Z to undo)","已用{0}改写（Ctrl+Z 可撤销）"},
            new[]{"Đang chạy. Bôi đen chữ rồi bấm {0} để dịch sang {1}. Nhấp đúp icon này để mở cài đặt.","Running. Select text and press {0} to translate into {1}. Double-click this icon to open settings.","正在运行。选中文字后按 {0} 即可翻译成{1}。双击此图标打开设置。"},
            new[]{"Dịch như phím dịch đầu tiên (sang {0}) với văn phong đang chọn.","Translates like the first translation hotkey (into {0}) with the current style.","按第一个翻译快捷键（翻译成{0}）和当前文风翻译。"},
            new[]{"Bôi đen chữ bạn gõ trong ô nhập (tiếng Việt, tiếng Anh hay tiếng gì cũng được) rồi bấm phím → dịch sang ngôn ngữ đã chọn và thay luôn; chữ đã là ngôn ngữ đó thì viết lại theo cách khác. Bôi đen tin nhắn người khác viết bằng ngôn ngữ đó → hiện hộp dịch sang ngôn ngữ của phím “Dịch & hiện hộp dịch” bên dưới.",
                  "Select text you typed in the input box (Vietnamese, English or any language) and press the keys: it is translated into the chosen language and replaced; text already in that language is rewritten another way. Select a message someone wrote in that language: a box shows it translated into the language of the “Translate & show box” hotkey below.",
                  "在输入框中选中你输入的文字（越南语、英语或任何语言）后按快捷键：翻译成所选语言并直接替换；如果已经是该语言，则换一种说法改写。选中别人用该语言写的消息：弹出翻译框，翻译成下方“翻译并显示翻译框”快捷键所选的语言。"},
            new[]{"Bôi đen chữ bạn gõ trong ô nhập (tiếng Việt, tiếng Anh hay tiếng gì cũng được) rồi bấm phím → dịch sang ngôn ngữ đã chọn và thay luôn. Bôi đen tin nhắn viết bằng đúng ngôn ngữ đó → hiện hộp dịch sang ngôn ngữ của phím “Dịch & hiện hộp dịch” bên dưới.",
                  "Select text you typed in the input box (Vietnamese, English or any language) and press the keys: it is translated into the chosen language and replaced. Select a message written in exactly that language: a box shows it translated into the language of the “Translate & show box” hotkey below.",
                  "在输入框中选中你输入的文字（越南语、英语或任何语言）后按快捷键：翻译成所选语言并直接替换。选中正好用该语言写的消息：弹出翻译框，翻译成下方“翻译并显示翻译框”快捷键所选的语言。"},
            new[]{"Bôi đen chữ bất kỳ (tin nhắn người khác gửi, bài viết Facebook, trang web) rồi bấm phím này: bản dịch sang ngôn ngữ đã chọn ở trên hiện trong hộp dịch nhỏ, không bao giờ thay chữ. Chữ đã là ngôn ngữ đó thì dịch sang ngôn ngữ của phím dịch đầu tiên.",
                  "Select any text (messages from others, Facebook posts, web pages) and press this key: the translation into the language chosen above appears in a small box, never replacing text. Text already in that language is translated into the language of the first translation hotkey.",
                  "选中任意文字（别人发来的消息、Facebook 帖子、网页）后按此快捷键：翻译成上方所选语言，显示在小翻译框中，绝不替换文字。如果文字已经是该语言，则翻译成第一个翻译快捷键的语言。"},
            new[]{"Đổi ngôn ngữ ngay trong hộp dịch (ô chọn cạnh tên ngôn ngữ) thì lần sau phím này dịch sang ngôn ngữ đó.",
                  "If you change the language right in the box (the picker next to the language name), this key uses that language next time.",
                  "在翻译框中直接更改语言（语言名称旁的选择框）后，此快捷键下次将翻译成该语言。"},
            new[]{"Tin nhắn người khác dịch sang","Others' messages translate into","他人消息翻译成"},
            new[]{"Tự nhận theo chữ bạn hay gõ, không cần chọn. Chỉ chọn khi app nhận sai.","Detected from what you usually type, no need to choose. Only pick one if the app gets it wrong.","根据你平时输入的文字自动识别，无需选择。仅在识别错误时手动选择。"},
            new[]{"Tiếng của người đang chat","Their language","对方的语言"},
            new[]{"Kéo để đổi kích thước hộp dịch · Ctrl + lăn chuột để phóng to, thu nhỏ chữ","Drag to resize the translation box · Ctrl + mouse wheel to zoom the text","拖动可调整翻译框大小 · Ctrl + 滚轮可放大或缩小文字"},
            new[]{"Đóng (Esc)","Close (Esc)","关闭（Esc）"},
            new[]{"Gemini chưa dịch được sang {0}. Chọn lại ngôn ngữ ở trên để thử lần nữa.","Gemini couldn't translate into {0}. Pick the language above again to retry.","Gemini 未能译成{0}。请在上方重新选择语言再试一次。"},
            new[]{"Đã sao chép bản dịch","Translation copied","译文已复制"},
            new[]{"Trả lời bằng {0} → gửi đi bằng {1}","Reply in {0} → sent in {1}","用{0}回复 → 以{1}发送"},
            new[]{"Nhập câu trả lời bằng {0}…","Type your reply in {0}…","用{0}输入回复…"},
            new[]{"Dịch & dán vào ô chat","Translate & paste into chat","翻译并粘贴到聊天框"},
            new[]{"Dịch & sao chép","Translate & copy","翻译并复制"},
            new[]{"Đang dịch lại sang {0}…","Translating into {0}…","正在重新翻译成{0}…"},
            new[]{"Đang dịch lại (tự động)…","Translating again (auto)…","正在重新翻译（自动）…"},
            new[]{"Lỗi: ","Error: ","错误："},
            new[]{"Chọn lại ngôn ngữ để thử lần nữa.","Pick the language again to retry.","请重新选择语言再试一次。"},
            new[]{"Đã thay bằng bản dịch (Ctrl+Z để lấy lại câu cũ)","Replaced with the translation (Ctrl+Z to undo)","已替换为译文（Ctrl+Z 撤销）"},
            new[]{"Đang dịch…","Translating…","正在翻译…"},
            new[]{"Đã sao chép câu trả lời đã dịch","Translated reply copied","已复制翻译后的回复"},
            // RegionSelector, ThemedDialog
            new[]{"Kéo chọn vùng chữ cần dịch  ·  Thả chuột để dịch  ·  Esc để huỷ","Drag over the text to translate  ·  Release to translate  ·  Esc to cancel","拖选要翻译的文字区域  ·  松开鼠标即翻译  ·  Esc 取消"},
            new[]{"Huỷ","Cancel","取消"},
            // GlossaryDialog
            new[]{"Thêm từ","Add term","添加词条"},
            new[]{"Sửa từ","Edit term","编辑词条"},
            new[]{"Ví dụ: áo thun","e.g. áo thun","例如：áo thun"},
            new[]{"Ví dụ: T-shirt (để trống = giữ nguyên)","e.g. T-shirt (leave empty = keep as is)","例如：T-shirt（留空 = 保持原样）"},
            new[]{"Áp dụng cho ngôn ngữ","Applies to language","适用语言"},
            new[]{"Tất cả ngôn ngữ","All languages","所有语言"},
            new[]{"Không bắt buộc","Optional","可选"},
            new[]{"Lưu","Save","保存"},
            new[]{"Chưa nhập từ gốc","Enter the source term","请输入原文"},
            // HotkeyDialog
            new[]{"Đổi phím tắt","Change hotkey","更改快捷键"},
            new[]{"Bấm tổ hợp phím mới. Cần có Ctrl, Alt hoặc Shift, ví dụ Ctrl + Alt + E.","Press the new key combination. It must include Ctrl, Alt or Shift, e.g. Ctrl + Alt + E.","请按新的组合键，需包含 Ctrl、Alt 或 Shift，例如 Ctrl + Alt + E。"},
            // AppPickerDialog
            new[]{"Thêm ứng dụng","Add app","添加应用"},
            new[]{"Chọn một ứng dụng đang mở, hoặc gõ tên tiến trình (tên file .exe, không cần đuôi).","Pick an open app, or type its process name (the .exe file name, without the extension).","选择一个已打开的应用，或输入进程名（.exe 文件名，不含扩展名）。"},
            new[]{"Tên tiến trình","Process name","进程名"},
            new[]{"Ví dụ: Zalo","e.g. Zalo","例如：Zalo"},
            new[]{"Thêm","Add","添加"},
            // AppState
            new[]{"cũ","old","旧"},
            new[]{"Fenlator gặp lỗi và đã ghi vào log:\n\n","Fenlator ran into an error and wrote it to the log:\n\n","Fenlator 出错了，已写入日志：\n\n"},
            new[]{"Không bật được phím tắt gõ đúp Ctrl/Shift/Alt.","Couldn't enable the Ctrl/Shift/Alt double-tap hotkeys.","无法启用 Ctrl/Shift/Alt 双击快捷键。"},
            new[]{"Nhập API key Gemini (miễn phí) để bắt đầu dịch.","Enter a (free) Gemini API key to start translating.","输入（免费的）Gemini API key 即可开始翻译。"},
            new[]{" (đã thay bản {0})"," (replaced version {0})","（已替换 {0} 版）"},
            new[]{"Đang chạy. Bôi đen chữ rồi bấm {0} để dịch ({1} ⇄ {2}). Nhấp đúp icon này để mở cài đặt.","Running. Select text and press {0} to translate ({1} ⇄ {2}). Double-click this icon to open settings.","正在运行。选中文字后按 {0} 即可翻译（{1} ⇄ {2}）。双击此图标打开设置。"},
            new[]{"Bản DichNhanh cũ (AutoHotkey) đang chạy. Chạy cùng lúc sẽ bị dịch 2 lần.\n\nTắt bản cũ?","The old DichNhanh (AutoHotkey) is running. Running both would translate twice.\n\nClose the old version?","旧版 DichNhanh（AutoHotkey）正在运行，同时运行会翻译两次。\n\n关闭旧版？"},
            new[]{"Bản DichNhanh cũ đang chạy (Fenlator là tên mới của DichNhanh). Chạy cùng lúc sẽ bị dịch 2 lần.\n\nTắt bản cũ?","The old DichNhanh is running (Fenlator is DichNhanh's new name). Running both would translate twice.\n\nClose the old version?","旧版 DichNhanh 正在运行（Fenlator 是 DichNhanh 的新名字），同时运行会翻译两次。\n\n关闭旧版？"},
            new[]{"Phím {0} đang bị ứng dụng khác dùng, chọn phím khác.","{0} is already used by another app, choose another key.","{0} 已被其他应用占用，请换一个按键。"},
            new[]{"cặp phím {0} ({1})","hotkey pair {0} ({1})","快捷键组 {0}（{1}）"},
            new[]{"dịch vùng màn hình","screen-area translation","屏幕区域翻译"},
            new[]{"dịch & hiện hộp dịch","translate & show box","翻译并显示翻译框"},
            new[]{"sửa chính tả & ngữ pháp","spelling & grammar fix","纠正拼写和语法"},
            new[]{"Chưa có API key Gemini – mở Cài đặt để nhập","No Gemini API key yet – open Settings to enter one","还没有 Gemini API key，请打开设置输入"},
            new[]{"Google đang phản hồi chậm, vẫn đang chờ… (tối đa 45 giây)","Google is responding slowly, still waiting… (up to 45 seconds)","Google 响应较慢，仍在等待…（最长 45 秒）"},
            new[]{"Chưa bôi đen đoạn nào","Nothing selected","还没有选中文字"},
            new[]{"Đang sửa chính tả & ngữ pháp…","Fixing spelling & grammar…","正在纠正拼写和语法…"},
            new[]{"Đang dịch ({0} ⇄ {1})…","Translating ({0} ⇄ {1})…","正在翻译（{0} ⇄ {1}）…"},
            new[]{"Câu đã đúng chính tả & ngữ pháp, không cần sửa","Spelling and grammar are already correct, nothing to fix","拼写和语法都正确，无需修改"},
            new[]{"Đã đổi cửa sổ — bản dịch nằm trong clipboard, Ctrl+V để dán","The window changed — the translation is on the clipboard, press Ctrl+V to paste","窗口已切换 — 译文在剪贴板中，按 Ctrl+V 粘贴"},
            new[]{"Đã sửa chính tả (Ctrl+Z để lấy lại câu cũ)","Spelling fixed (Ctrl+Z to undo)","已纠正拼写（Ctrl+Z 撤销）"},
            new[]{"Đã dịch → {0}","Translated → {0}","已翻译 → {0}"},
            new[]{"Đang đọc chữ và dịch…","Reading the text and translating…","正在识别文字并翻译…"},
            new[]{"Đã dán vào ô chat (nếu chưa thấy, bấm vào ô chat rồi Ctrl+V)","Pasted into the chat box (if you don't see it, click the chat box and press Ctrl+V)","已粘贴到聊天框（如未看到，请点击聊天框后按 Ctrl+V）"},
            new[]{"Bản dịch đã nằm trong clipboard, Ctrl+V để dán","The translation is on the clipboard, press Ctrl+V to paste","译文已在剪贴板中，按 Ctrl+V 粘贴"},
            new[]{" (tạm dừng)"," (paused)","（已暂停）"},
            new[]{"Không đổi được cài đặt khởi động: ","Couldn't change the startup setting: ","无法更改开机启动设置："},
            new[]{"Máy chưa có ứng dụng email. Đã sao chép địa chỉ {0}, dán vào Gmail để gửi nhé","No email app on this PC. The address {0} has been copied — paste it into Gmail to send","这台电脑没有邮件应用。已复制地址 {0}，请粘贴到 Gmail 发送"},
            new[]{"Đổi ngôn ngữ đối tác ({0})","Change partner language ({0})","更改对方语言（{0}）"},
            new[]{"Dịch vùng màn hình","Translate screen area","翻译屏幕区域"},
            new[]{"Cài đặt…","Settings…","设置…"},
            new[]{"Góp ý, báo lỗi…","Feedback, report a bug…","反馈、报告问题…"},
            new[]{"Mời tác giả ly cà phê ☕","Buy the author a coffee ☕","请作者喝杯咖啡 ☕"},
            new[]{"Thoát","Quit","退出"},
            // SettingsForm pages and card hints
            new[]{"✓ Đã lưu tự động","✓ Saved automatically","✓ 已自动保存"},
            new[]{"✓ Đã lưu","✓ Saved","✓ 已保存"},
            new[]{"Lỗi hiển thị trang: ","Couldn't show this page: ","页面显示出错："},
            new[]{"Cài đặt chung","General settings","常规设置"},
            new[]{"API key Gemini","Gemini API key","Gemini API 密钥"},
            new[]{"Dán API key vào đây","Paste your API key here","在此粘贴 API key"},
            new[]{"Kiểm tra key","Check key","检查 key"},
            new[]{"Không hợp lệ","Invalid","无效"},
            new[]{"Lấy key miễn phí tại Google AI Studio","Get a free key at Google AI Studio","在 Google AI Studio 免费获取 key"},
            new[]{"Đang kiểm tra…","Checking…","正在检查…"},
            new[]{"Model AI","AI model","AI 模型"},
            new[]{" (khuyên dùng)"," (recommended)","（推荐）"},
            new[]{"Tự chuyển sang model dự phòng khi model chính lỗi hoặc hết lượt. Bấm “Kiểm tra key” để hiện thêm model mà key của bạn dùng được.",
                  "Switches to a backup model automatically when the main model fails or runs out of quota. Click “Check key” to list more models your key can use.",
                  "主模型出错或额度用完时自动切换到备用模型。点击“检查 key”可列出你的 key 能用的更多模型。"},
            new[]{"Hệ thống","System","系统"},
            new[]{"Khởi động cùng Windows","Start with Windows","开机自动启动"},
            new[]{"Sáng","Light","浅色"},
            new[]{"Tối","Dark","深色"},
            new[]{"Theo Windows","Follow Windows","跟随系统"},
            new[]{"Giao diện","Theme","外观"},
            new[]{"Chỉ hoạt động trong các ứng dụng","Only work in these apps","仅在以下应用中使用"},
            new[]{"Bật ở mọi ứng dụng","Work in all apps","在所有应用中使用"},
            new[]{"Khi bật, phím tắt dịch hoạt động ở mọi nơi. Khi tắt, chỉ hoạt động trong các ứng dụng ở trên (tránh bấm nhầm khi chơi game, làm Excel...).",
                  "When on, the translation hotkeys work everywhere. When off, they only work in the apps above (avoids accidental triggers while gaming, using Excel...).",
                  "开启时，翻译快捷键在任何地方都可用；关闭时，只在上面的应用中生效（避免玩游戏、用 Excel 时误触）。"},
            new[]{"Bôi đen chữ rồi bấm phím tắt, app tự nhận biết chiều dịch","Select text and press a hotkey, the app detects the direction automatically","选中文字后按快捷键，应用会自动判断翻译方向"},
            new[]{"Ngôn ngữ của tôi","My language","我的语言"},
            new[]{"Bôi đen chữ {0} → dịch sang ngôn ngữ đối tác.  Bôi đen chữ nước ngoài → dịch sang {0}.",
                  "Select {0} text → translated into the partner's language.  Select foreign text → translated into {0}.",
                  "选中{0}文字 → 译成对方语言。  选中外语文字 → 译成{0}。"},
            new[]{"Cặp phím dịch","Translation hotkey pairs","翻译快捷键组"},
            new[]{"Thêm cặp phím (tối đa {0})","Add a hotkey pair (up to {0})","添加快捷键组（最多 {0} 个）"},
            new[]{"Phím dịch & hiện hộp dịch","Translate & show box hotkey","翻译并显示翻译框的快捷键"},
            new[]{"Bấm để đổi phím","Click to change","点击更改"},
            new[]{"Tự động (nước ngoài → {0}, {0} → {1})","Auto (foreign → {0}, {0} → {1})","自动（外语 → {0}，{0} → {1}）"},
            new[]{"Hộp dịch dịch sang","Translation box translates into","翻译框目标语言"},
            new[]{"Bôi đen chữ bất kỳ (tin nhắn người khác gửi, bài viết Facebook, trang web) rồi bấm phím này: app tự nhận biết ngôn ngữ, bản dịch hiện trong hộp dịch nhỏ, không bao giờ thay chữ. ",
                  "Select any text (messages from others, Facebook posts, web pages) and press this key: the app detects the language and shows the translation in a small box, never replacing text. ",
                  "选中任意文字（别人发来的消息、Facebook 帖子、网页）后按此键：应用会自动识别语言，在小翻译框中显示译文，绝不替换文字。"},
            new[]{"Đổi ngôn ngữ đích được ngay trong hộp dịch (ô chọn cạnh tên ngôn ngữ), app nhớ lựa chọn cho lần sau.",
                  "You can change the target language right in the box (the picker next to the language name); the app remembers it for next time.",
                  "可以直接在翻译框里更改目标语言（语言名称旁的选择框），应用会记住你的选择。"},
            new[]{"Sửa chính tả & ngữ pháp","Spelling & grammar fix","纠正拼写和语法"},
            new[]{"Chỉ sửa lỗi chính tả, ngữ pháp, dấu câu (giữ nguyên câu chữ)","Only fix spelling, grammar and punctuation (keep the wording)","只纠正拼写、语法和标点（保留原句措辞）"},
            new[]{"Viết lại cho tự nhiên, lịch sự, chuyên nghiệp hơn","Rewrite to sound more natural, polite and professional","改写得更自然、礼貌、专业"},
            new[]{"Bôi đen câu gõ sai (tiếng Anh, Trung, Việt...) rồi bấm phím này: app viết lại cho đúng, giữ nguyên ngôn ngữ, không dịch. ",
                  "Select a sentence with mistakes (English, Chinese, Vietnamese...) and press this key: the app rewrites it correctly in the same language, without translating. ",
                  "选中有错误的句子（英文、中文、越南语…）后按此键：应用会用同一种语言改正，不翻译。"},
            new[]{"Ví dụ “hello i just wanna check the status” → “Hello, I just want to check the status.” Trong ô chat thì thay luôn, chỗ khác thì hiện trong hộp dịch.",
                  "Example: “hello i just wanna check the status” → “Hello, I just want to check the status.” In a chat box it's replaced right away; elsewhere it's shown in the translation box.",
                  "例如 “hello i just wanna check the status” → “Hello, I just want to check the status.” 在聊天框中直接替换，其他地方则显示在翻译框中。"},
            new[]{"Phím này đang dùng cho {0}. Chọn phím khác nhé.","This key is already used for {0}. Please choose another key.","此按键已用于{0}，请换一个按键。"},
            new[]{"Kéo khung quanh chữ trên màn hình, AI sẽ đọc và dịch. Dùng khi không bôi đen được chữ (ảnh chụp, tin nhắn khó chọn).",
                  "Drag a box around text on screen and the AI reads and translates it. Use it when text can't be selected (screenshots, hard-to-select messages).",
                  "在屏幕上框选文字，AI 会识别并翻译。适用于无法选中的文字（截图、难以选中的消息）。"},
            new[]{"Tốc độ gõ đúp","Double-tap speed","双击速度"},
            new[]{"Nhanh","Fast","快"},
            new[]{"Chậm","Slow","慢"},
            new[]{"Khoảng thời gian tối đa giữa 2 lần gõ Ctrl / Shift / Alt. Nếu hay bị dịch nhầm thì kéo về phía Nhanh.",
                  "Maximum time between the two Ctrl / Shift / Alt taps. If translations trigger by accident, move it towards Fast.",
                  "两次按 Ctrl / Shift / Alt 之间的最长间隔。如果经常误触发翻译，请往“快”的方向拖动。"},
            new[]{"Cách hiện bản dịch","How translations are shown","译文显示方式"},
            new[]{"Tự thay bằng bản dịch khi bôi đen chữ mình gõ trong ô chat (khuyên dùng)","Replace with the translation when I select my own text in a chat box (recommended)","选中自己在聊天框输入的文字时直接替换为译文（推荐）"},
            new[]{"Luôn hiện popup để xem trước, không tự thay chữ","Always show a popup to preview, never replace automatically","总是弹出预览，不自动替换"},
            new[]{"Chữ ở chỗ không gõ được (tin nhắn người khác gửi, bài Facebook, trang web) luôn hiện trong hộp dịch, app không dán gì vào trang. Hộp dịch có nút Thay chữ nếu bạn muốn tự thay.",
                  "Text in places you can't type (messages from others, Facebook posts, web pages) is always shown in the translation box; the app never pastes into the page. The box has a Replace text button if you want to replace it yourself.",
                  "无法输入的地方（别人发来的消息、Facebook 帖子、网页）的文字总是显示在翻译框中，应用不会往页面里粘贴任何内容。如需替换，可点翻译框里的“替换文字”。"},
            new[]{"Vị trí hộp dịch","Translation box position","翻译框位置"},
            new[]{"Ở chỗ tôi kéo tới lần trước (kéo thanh trên cùng của hộp để di chuyển)","Where I last dragged it (drag the top bar of the box to move it)","上次拖到的位置（拖动翻译框顶部即可移动）"},
            new[]{"Luôn hiện cạnh con chuột","Always next to the mouse pointer","总是在鼠标旁边"},
            new[]{"Hộp dịch không tự biến mất: đóng bằng nút ✕ hoặc phím Esc. Lần dịch tiếp theo hiện ngay trong hộp đang mở.",
                  "The translation box doesn't disappear on its own: close it with ✕ or Esc. The next translation appears in the open box.",
                  "翻译框不会自动消失：点 ✕ 或按 Esc 关闭。下一次翻译会直接显示在已打开的框里。"},
            new[]{"Nếu không bôi đen được, dịch nội dung vừa sao chép","If nothing is selected, translate what was just copied","未选中文字时，翻译刚复制的内容"},
            new[]{"Tin nhắn chỉ sao chép được bằng chuột phải → Sao chép thì bấm phím tắt ngay sau đó.",
                  "For messages you can only copy via right-click → Copy, press the hotkey right after copying.",
                  "只能通过右键 → 复制的消息，复制后立即按快捷键即可。"},
            new[]{"Ctrl + Alt  (nhấn cùng lúc rồi thả)","Ctrl + Alt  (press together, then release)","Ctrl + Alt（同时按下后松开）"},
            new[]{"Ctrl ×2  (gõ nhanh Ctrl 2 lần)","Ctrl ×2  (tap Ctrl twice quickly)","Ctrl ×2（快速按两次 Ctrl）"},
            new[]{"Shift ×2  (gõ nhanh Shift 2 lần)","Shift ×2  (tap Shift twice quickly)","Shift ×2（快速按两次 Shift）"},
            new[]{"Alt ×2  (gõ nhanh Alt 2 lần)","Alt ×2  (tap Alt twice quickly)","Alt ×2（快速按两次 Alt）"},
            new[]{"Ctrl + ~  (phím ~ ngay dưới Esc)","Ctrl + ~  (the ~ key below Esc)","Ctrl + ~（Esc 下方的 ~ 键）"},
            new[]{"Tổ hợp phím khác…","Other key combination…","其他组合键…"},
            new[]{"Phím {0} đang dùng cho {1}. Chọn phím khác nhé.","{0} is already used for {1}. Please choose another key.","{0} 已用于{1}，请换一个按键。"},
            new[]{"Văn phong dịch","Translation style","翻译文风"},
            new[]{"Giọng văn","Tone","语气"},
            new[]{"Tự nhiên","Natural","自然"},
            new[]{"Lịch sự","Polite","礼貌"},
            new[]{"Thân mật","Friendly","亲切"},
            new[]{"Bán hàng","Sales","销售"},
            // Styles combo items
            new[]{"Như người bản xứ nhắn tin","Like a native texting","像母语者聊天"},
            new[]{"Trang trọng, chuẩn mực","Formal and proper","正式、规范"},
            new[]{"Gần gũi, thoải mái","Warm and casual","亲近、随意"},
            new[]{"Niềm nở, chốt đơn","Warm, closes the sale","热情、促成订单"},
            new[]{"Tùy chọn","Options","选项"},
            new[]{"Tự động theo ngữ cảnh","Auto, based on context","根据语境自动"},
            new[]{"Anh/chị – em","Anh/chị – em (polite)","Anh/chị – em（尊称）"},
            new[]{"Bạn – mình","Bạn – mình (friendly)","Bạn – mình（平辈）"},
            new[]{"Quý khách – chúng tôi","Quý khách – chúng tôi (formal)","Quý khách – chúng tôi（正式）"},
            new[]{"Giữ như bản gốc","Keep as in the original","与原文保持一致"},
            new[]{"Xưng hô","Vietnamese forms of address","越南语称呼"},
            new[]{"Giản thể","Simplified","简体"},
            new[]{"Phồn thể","Traditional","繁体"},
            new[]{"Tiếng Trung","Chinese","中文"},
            new[]{"Giữ nguyên emoji và định dạng","Keep emojis and formatting","保留表情符号和格式"},
            new[]{"Dặn thêm AI","Extra instructions for the AI","给 AI 的补充说明"},
            new[]{"Ví dụ: Tôi bán quần áo, gọi khách là anh/chị, trả lời ngắn gọn","e.g. I sell clothes, address customers as anh/chị, keep replies short","例如：我卖衣服，称呼客人为 anh/chị，回复简短"},
            new[]{"Thử dịch","Try it","试译"},
            new[]{"Dịch thử","Translate","翻译"},
            new[]{"Dùng cặp phím đầu tiên ({0} ⇄ {1}) và văn phong đang chọn.","Uses the first hotkey pair ({0} ⇄ {1}) and the current style.","使用第一组快捷键（{0} ⇄ {1}）和当前文风。"},
            new[]{"Chưa có API key (trang Chung)","No API key yet (General page)","还没有 API key（常规页）"},
            new[]{"{0} giây","{0} s","{0} 秒"},
            new[]{"Các từ luôn được dịch đúng theo ý bạn","Terms that are always translated your way","总是按你的意思翻译的词"},
            new[]{"Tìm từ…","Search terms…","搜索词条…"},
            new[]{"Nhập từ file","Import file","从文件导入"},
            new[]{"Xuất file","Export file","导出文件"},
            new[]{"Không tìm thấy từ nào.","No matching terms.","没有找到词条。"},
            new[]{"Xoá “{0}” khỏi từ điển?","Remove “{0}” from the glossary?","从词典中删除“{0}”？"},
            new[]{"File CSV (*.csv)|*.csv|Tất cả file|*.*","CSV file (*.csv)|*.csv|All files|*.*","CSV 文件 (*.csv)|*.csv|所有文件|*.*"},
            new[]{"Nhập từ điển","Import glossary","导入词典"},
            new[]{"Đã nhập {0} từ.","Imported {0} terms.","已导入 {0} 个词条。"},
            new[]{"Không đọc được file: ","Couldn't read the file: ","无法读取文件："},
            new[]{"Xuất từ điển","Export glossary","导出词典"},
            new[]{"✓ Đã xuất file","✓ File exported","✓ 已导出文件"},
            new[]{"Không ghi được file: ","Couldn't write the file: ","无法写入文件："},
            new[]{"File CSV gồm 4 cột: Từ gốc, Dịch thành, Ngôn ngữ (vd: en, zh hoặc all), Ghi chú. Mở được bằng Excel.","The CSV file has 4 columns: Source term, Translate as, Language (e.g. en, zh or all), Note. It opens in Excel.","CSV 文件共 4 列：原文、译为、语言（如 en、zh 或 all）、备注。可用 Excel 打开。"},
            new[]{"Lịch sử dịch","Translation history","翻译历史"},
            new[]{"{0} lần dịch gần nhất","Last {0} translations","最近 {0} 次翻译"},
            new[]{"Tìm trong lịch sử…","Search history…","搜索历史记录…"},
            new[]{"Xoá lịch sử","Clear history","清空历史"},
            new[]{"Xoá toàn bộ lịch sử dịch?","Clear all translation history?","清空全部翻译历史？"},
            new[]{"✓ Đã sao chép bản dịch","✓ Translation copied","✓ 译文已复制"},
            new[]{"Fenlator miễn phí. Một ly cà phê hay một lời góp ý đều giúp app tốt hơn mỗi ngày","Fenlator is free. A coffee or a bit of feedback both help make it better every day","Fenlator 免费。一杯咖啡或一句反馈，都能让它每天变得更好"},
            new[]{"Bạn thấy Fenlator hữu ích?","Finding Fenlator useful?","觉得 Fenlator 好用吗？"},
            new[]{"Mình làm Fenlator miễn phí và dành thời gian rảnh để sửa lỗi, thêm tính năng. Nếu app giúp bạn chat với khách nước ngoài nhẹ nhàng hơn, một ly cà phê sẽ là động lực rất lớn để mình làm tiếp. Cảm ơn bạn!",
                  "I make Fenlator for free and spend my spare time fixing bugs and adding features. If it makes chatting with foreign customers easier for you, a coffee would be a huge motivation to keep going. Thank you!",
                  "我免费制作 Fenlator，利用业余时间修复问题、增加功能。如果它让你和外国客户聊天更轻松，一杯咖啡会是我继续下去的巨大动力。谢谢你！"},
            new[]{"✓ Đã sao chép {0}","✓ Copied {0}","✓ 已复制{0}"},
            new[]{"Chưa có thông tin ủng hộ. Tác giả: điền vào src\\Donate.cs và lưu mã QR thành donate-qr.png cạnh build.bat, rồi chạy build.bat.",
                  "No support details yet. Author: fill in src\\Donate.cs, save the QR code as donate-qr.png next to build.bat, then run build.bat.",
                  "还没有打赏信息。作者：请填写 src\\Donate.cs，把二维码保存为 build.bat 旁的 donate-qr.png，然后运行 build.bat。"},
            new[]{"Ví MoMo","MoMo wallet","MoMo 钱包"},
            new[]{"✓ Đã sao chép số MoMo","✓ MoMo number copied","✓ 已复制 MoMo 号码"},
            new[]{"Ủng hộ từ nước ngoài","Support from abroad","海外支持"},
            new[]{"Góp ý & báo lỗi","Feedback & bug reports","反馈与问题报告"},
            new[]{"Gặp lỗi, muốn thêm tính năng hay có ý tưởng hay? Gửi email cho mình, mình đọc hết và trả lời sớm nhất có thể.",
                  "Found a bug, want a feature, or have a good idea? Email me — I read everything and reply as soon as I can.",
                  "遇到问题、想要新功能或有好点子？给我发邮件吧，每封我都会看，并尽快回复。"},
            new[]{"✓ Đã sao chép email","✓ Email copied","✓ 已复制邮箱"},
            new[]{"Gửi email góp ý","Send feedback email","发送反馈邮件"},
            new[]{"Mở thư mục log","Open log folder","打开日志文件夹"},
            new[]{"Khi báo lỗi, gửi kèm ảnh chụp màn hình và file error.log, probe.log trong thư mục log để mình sửa nhanh hơn. Đừng gửi file settings.json vì trong đó có API key của bạn.",
                  "When reporting a bug, attach a screenshot and the error.log and probe.log files from the log folder so I can fix it faster. Don't send settings.json — it contains your API key.",
                  "报告问题时，请附上截图以及日志文件夹中的 error.log、probe.log，方便我更快修复。请勿发送 settings.json，里面有你的 API key。"},
            new[]{"Giới thiệu Fenlator cho bạn bè","Tell your friends about Fenlator","推荐 Fenlator 给朋友"},
            new[]{"Không tiện chuyển khoản? Chia sẻ Fenlator cho bạn bè, nhóm bán hàng cũng là một cách ủng hộ tuyệt vời.",
                  "Can't send money? Sharing Fenlator with friends and seller groups is a great way to support it too.",
                  "不方便转账？把 Fenlator 分享给朋友和卖家群，也是很好的支持方式。"},
            new[]{"Sao chép lời giới thiệu","Copy the introduction","复制推荐语"},
            new[]{"✓ Đã sao chép lời giới thiệu","✓ Introduction copied","✓ 已复制推荐语"},
            new[]{"Cảm ơn bạn đã dùng Fenlator ♥","Thank you for using Fenlator ♥","感谢你使用 Fenlator ♥"},
            new[]{"Ảnh PNG (*.png)|*.png","PNG image (*.png)|*.png","PNG 图片 (*.png)|*.png"},
            new[]{"✓ Đã lưu mã QR","✓ QR code saved","✓ 已保存二维码"},
            new[]{"Không lưu được ảnh: ","Couldn't save the image: ","无法保存图片："},
            new[]{"Bôi đen chữ rồi gõ nhanh Ctrl 2 lần để dịch qua lại giữa tiếng Việt và ngôn ngữ của người bạn đang nhắn tin. Dùng Google Gemini, chạy được trong Zalo, WeChat, Telegram, Messenger và hầu hết ứng dụng khác.",
                  "Select text and tap Ctrl twice to translate back and forth between your language and your chat partner's. Powered by Google Gemini, works in Zalo, WeChat, Telegram, Messenger and most other apps.",
                  "选中文字后快速按两次 Ctrl，即可在你的语言和聊天对象的语言之间互译。基于 Google Gemini，可在 Zalo、微信、Telegram、Messenger 等大多数应用中使用。"},
            new[]{"Cách dùng","How to use","使用方法"},
            new[]{"Bôi đen đoạn cần dịch (Ctrl+A để chọn hết ô nhập).","Select the text to translate (Ctrl+A selects the whole input box).","选中要翻译的文字（Ctrl+A 可全选输入框）。"},
            new[]{"Gõ nhanh Ctrl 2 lần (hoặc phím tắt bạn đã đặt ở trang Ngôn ngữ & phím tắt).","Tap Ctrl twice quickly (or the hotkey you set on the Languages & hotkeys page).","快速按两次 Ctrl（或你在“语言和快捷键”页设置的快捷键）。"},
            new[]{"Chữ bạn tự gõ được thay bằng bản dịch. Tin nhắn người khác gửi thì bản dịch hiện trong hộp dịch, có nút Trả lời.","Text you typed is replaced with the translation. For messages from others, the translation appears in the translation box, with a Reply button.","你自己输入的文字会被替换为译文。别人发来的消息，译文会显示在翻译框中，并带有“回复”按钮。"},
            new[]{"Chỉ muốn xem bản dịch (tin nhắn, bài viết, trang web)? Bôi đen rồi bấm {0}: bản dịch hiện trong hộp dịch, kéo đi đâu cũng được, đóng bằng ✕ hoặc Esc.",
                  "Just want to read a translation (messages, posts, web pages)? Select it and press {0}: the translation appears in a box you can drag anywhere; close it with ✕ or Esc.",
                  "只想看译文（消息、帖子、网页）？选中后按 {0}：译文会显示在可随意拖动的翻译框中，点 ✕ 或按 Esc 关闭。"},
            new[]{"Không bôi đen được? Chuột phải → Sao chép rồi gõ phím tắt, hoặc bấm {0} để kéo chọn vùng màn hình.",
                  "Can't select the text? Right-click → Copy and then press the hotkey, or press {0} to drag over an area of the screen.",
                  "无法选中文字？右键 → 复制后再按快捷键，或按 {0} 框选屏幕区域。"},
            new[]{"Gõ tiếng Anh, tiếng Trung bị sai chính tả? Bôi đen rồi bấm {0} để app sửa lại cho đúng (không dịch).",
                  "Made spelling mistakes in English or Chinese? Select the text and press {0} and the app corrects it (without translating).",
                  "英文、中文有拼写错误？选中后按 {0}，应用会帮你改正（不翻译）。"},
            new[]{"Không ưng bản dịch? Bấm Ctrl+Z để lấy lại câu cũ.","Don't like the translation? Press Ctrl+Z to get your original text back.","对译文不满意？按 Ctrl+Z 恢复原文。"},
            new[]{"Quyền riêng tư","Privacy","隐私"},
            new[]{"Fenlator chỉ theo dõi phím Ctrl / Shift / Alt để nhận biết gõ đúp, không lưu hay gửi phím nào. Chỉ đoạn chữ hoặc vùng ảnh bạn chủ động chọn mới được gửi tới Google Gemini để dịch. API key, cài đặt, lịch sử và từ điển chỉ lưu trên máy này.",
                  "Fenlator only watches the Ctrl / Shift / Alt keys to detect double taps, and never stores or sends any keystrokes. Only the text or screen area you choose is sent to Google Gemini for translation. Your API key, settings, history and glossary stay on this PC.",
                  "Fenlator 只监听 Ctrl / Shift / Alt 键来识别双击，不记录也不发送任何按键。只有你主动选中的文字或屏幕区域才会发送给 Google Gemini 翻译。API key、设置、历史记录和词典都只保存在这台电脑上。"},
            new[]{"Fenlator miễn phí. Muốn góp ý, báo lỗi ({0}) hay mời tác giả một ly cà phê, mở trang Ủng hộ & góp ý nhé.",
                  "Fenlator is free. To send feedback, report a bug ({0}) or buy the author a coffee, open the Support & feedback page.",
                  "Fenlator 免费。如需反馈、报告问题（{0}）或请作者喝杯咖啡，请打开“支持与反馈”页。"},
            new[]{"Mở trang Ủng hộ & góp ý","Open Support & feedback","打开“支持与反馈”"},
            new[]{"Dữ liệu","Data","数据"},
            new[]{"Mở thư mục dữ liệu","Open data folder","打开数据文件夹"},
            new[]{"Xem log lỗi","View error log","查看错误日志"},
            new[]{"✓ Chưa có lỗi nào","✓ No errors so far","✓ 目前没有错误"},
            new[]{"Phiên bản {0}  ·  Dịch 2 chiều & sửa chính tả bằng Google Gemini","Version {0}  ·  Two-way translation & spelling fixes with Google Gemini","版本 {0}  ·  用 Google Gemini 双向翻译并纠正拼写"},
            new[]{"MB Bank (Ngân hàng Quân đội)","MB Bank (Military Commercial Joint Stock Bank)","MB 银行（越南军队商业股份银行）"},
            new[]{"Ngôn ngữ giao diện","Interface language","界面语言"},
            new[]{"Đổi ngôn ngữ của toàn bộ giao diện: cửa sổ cài đặt, menu, hộp dịch và thông báo. Chức năng dịch không thay đổi.","Changes the language of the whole interface: settings window, menus, translation box and notifications. Translation features stay the same.","更改整个界面的语言：设置窗口、菜单、翻译框和通知。翻译功能不变。"},
        };

        /// <summary>
        /// Cache for Map, null until the first lookup. After that it holds one entry per distinct
        /// Vietnamese key in TABLE, and nothing in this class clears or rebuilds it.
        /// </summary>
        static Dictionary<string, string[]> map;
        /// <summary>
        /// Lazily built index from the Vietnamese text in column 0 of each TABLE row to the whole
        /// row. T can then resolve a string with one hash lookup instead of scanning a table of
        /// several hundred rows. The dictionary uses the default string comparer, so keys match
        /// only on exact, case-sensitive text. "SỐ TÀI KHOẢN" and "số tài khoản" are two separate
        /// rows, and a leading space, as in " ✓ sửa", is part of the key.
        /// </summary>
        static Dictionary<string, string[]> Map
        {
            // The first access pays the cost of building the index. Every later access returns the
            // cached dictionary straight from the field.
            get
            {
                // Fast path once the index exists. It never re-reads TABLE, so the table's
                // contents are fixed after the first lookup.
                if (map != null) return map;
                // Built into a local variable and published to the field only after the loop ends.
                // Code that reads map therefore never sees a partly filled dictionary, even if
                // that code runs during another thread's build.
                var m = new Dictionary<string, string[]>();
                // Uses the indexer rather than Add, so a Vietnamese key that appears twice in
                // TABLE does not throw. The later row overwrites the earlier one, and its
                // translations win. Each value is the full three-element row, so T picks a column
                // by index: 1 for English, 2 for Chinese.
                foreach (var row in TABLE) m[row[0]] = row;
                // From this point on, every Map access returns this same instance.
                map = m;
                // Returns the field just assigned, which is the same object as m.
                return map;
            }
        }

        /// <summary>
        /// Reduces any input to one of the three supported interface codes. Only "vi" and "zh"
        /// survive, and everything else becomes "en". Set and NativeName both route through here,
        /// so callers can pass raw or user-supplied codes.
        /// </summary>
        public static string Norm(string code)
        {
            // Null becomes an empty string before trimming, so the method never throws on null
            // input. Surrounding whitespace and case are removed: " ZH " becomes "zh", and "Vi"
            // becomes "vi". ToLowerInvariant keeps the result the same on every machine, whatever
            // its culture.
            var c = (code ?? "").Trim().ToLowerInvariant();
            // Falls back to English for every other input. Null, "", "EN", "ja" and "zh-TW" all
            // give "en", because the check compares whole strings, so "zh-TW" does not count as
            // "zh".
            return (c == "vi" || c == "zh") ? c : "en";
        }

        /// <summary>Đổi ngôn ngữ và bắn sự kiện.</summary>
        public static void Set(string code)
        {
            // Normalizes first, so a call with "ZH" or with an unknown code still stores a valid
            // value and compares correctly against Ui.
            code = Norm(code);
            // Setting the language that is already active does nothing at all, and in particular
            // raises no Changed. Example: with Ui = "en", both Set("en") and Set("fr") return
            // here, because Norm maps "fr" to "en".
            if (code == Ui) return;
            // Stored before the event fires, so handlers that call T or F inside Changed already
            // get text in the new language.
            Ui = code;
            // The delegate is copied to a local first. If the last handler unsubscribes between
            // the null check and the call, the local copy still holds the list as it was when
            // checked, so the call does not hit a null delegate.
            var fire = Changed;
            // Invokes every subscribed handler synchronously on the thread that called Set. An
            // exception thrown by a handler propagates out of Set after Ui has already changed.
            if (fire != null) fire();
        }

        /// <summary>Tên tự viết trong ngôn ngữ đó, luôn hiển thị nguyên bản dù đang dùng giao diện nào.</summary>
        public static string NativeName(string code)
        {
            // Goes through Norm, so any unrecognized or null code falls to the default branch and
            // is labelled "English".
            switch (Norm(code))
            {
                // Vietnamese label, spelled in Vietnamese and independent of Ui.
                case "vi": return "Tiếng Việt";
                // The Chinese label names the simplified script, matching the simplified
                // characters used in the Chinese column of TABLE.
                case "zh": return "简体中文";
                // Covers "en" and every input Norm turns into "en".
                default: return "English";
            }
        }

        /// <summary>
        /// Đổi 1 chuỗi giao diện. Chuỗi lạ nào chưa có trong TABLE thì giữ nguyên - app vẫn dùng được,
        /// chỉ là chưa dịch sang ngôn ngữ đó; thêm một dòng là xong.
        /// </summary>
        public static string T(string vi)
        {
            // Null yields an empty string rather than null, so callers can concatenate or display
            // the result without checks.
            if (vi == null) return "";
            // In Vietnamese mode the key is itself the display text, so it is returned without
            // touching Map. Strings missing from TABLE still show correctly here, and the first
            // Vietnamese call does not trigger the index build.
            if (Ui == "vi") return vi;
            // Filled by TryGetValue. It holds the matched three-column row only when the lookup
            // succeeds.
            string[] row;
            // Column 2 is Chinese and column 1 is English. Any Ui value other than "zh" that
            // reaches this line reads English. Example: T("Lưu") gives "保存" when Ui is "zh" and
            // "Save" when Ui is "en". The match must be exact, so "Lưu " with a trailing space
            // misses.
            if (Map.TryGetValue(vi, out row)) return Ui == "zh" ? row[2] : row[1];
            // A string with no row is shown in Vietnamese even in English or Chinese mode. Adding
            // a row to TABLE is enough to translate it.
            return vi;
        }

        /// <summary>T rồi format, chuỗi format đổi theo từng ngôn ngữ nên không viết cứng được.</summary>
        public static string F(string vi, params object[] args)
        {
            // Formats the translated pattern, because placeholder order and surrounding words
            // differ by language. Example: F("Lỗi {0}: {1}", 404, "x") gives "Error 404: x" in
            // English and "错误 404：x" in Chinese. A FormatException, such as a translated pattern
            // with an index beyond the arguments, falls back to formatting the Vietnamese source.
            // If that source pattern is itself invalid for the arguments given, the second Format
            // throws and the exception leaves F.
            try { return string.Format(T(vi), args); }
            catch (FormatException) { return string.Format(vi, args); }
        }

        /// <summary>
        /// Maps a language code to its name written in Chinese. Unlike NativeName it does not call
        /// Norm, so codes must arrive already lowercased and trimmed. The result does not depend on
        /// Ui. It covers nineteen codes, far more than the three interface languages.
        /// </summary>
        public static string ZhName(string code)
        {
            // Case-sensitive, exact match on the raw argument. "JA" or " ja" falls to the default
            // branch, and a null code also reaches default.
            switch (code)
            {
                // Each case returns a fixed Chinese string. Adding another language means adding
                // another case here.
                case "vi": return "越南语";
                case "en": return "英语";
                // "zh" gets the generic name for Chinese, with no simplified or traditional
                // distinction.
                case "zh": return "中文";
                case "ja": return "日语";
                case "ko": return "韩语";
                case "th": return "泰语";
                case "lo": return "老挝语";
                case "km": return "高棉语";
                case "id": return "印尼语";
                case "ms": return "马来语";
                // As with every case here, only this exact code is matched; a regional variant
                // such as "fil" does not reach this branch.
                case "tl": return "菲律宾语";
                case "hi": return "印地语";
                case "fr": return "法语";
                case "de": return "德语";
                case "es": return "西班牙语";
                case "pt": return "葡萄牙语";
                case "it": return "意大利语";
                case "ru": return "俄语";
                case "ar": return "阿拉伯语";
                // Unknown codes come back unchanged, so the caller shows the raw code instead of
                // an empty label. Example: ZhName("sv") returns "sv", and a null argument returns
                // null.
                default: return code;
            }
        }
    }
}
