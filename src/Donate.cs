/*
 * Supplies fixed donation and contact details. Each Has property tests one group for a non-blank
 * value after trimming. HasAny also counts the QR image, so reading it triggers the one-time QR
 * load, which tries an embedded resource first and then a file beside the executable.
 * FeedbackMailto builds a mailto link with an escaped subject and body.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace Fenlator {
    // Thong tin ung ho. Muc nao de trong thi khong hien; HasAny quyet dinh
    // tab ung ho co hien hay khong.
    internal static class Donate {
        // --- Chuyen khoan ngan hang (hien thi tren tab Donate)
        public static readonly string BankName = "MB Bank (Ngân hàng Quân đội)";
        /// <summary>
        /// HasBank looks only at this field, so blanking it hides the bank group even if the name
        /// fields stay filled.
        /// </summary>
        public static readonly string AccountNumber = "1234567890";
        public static readonly string AccountName = "NGUYEN VAN A";
        public static readonly string TransferNote = "Ung ho Fenlator";

        // --- Vi MoMo
        public static readonly string MomoPhone = "";

        // --- Lien ket online
        public static readonly string BuyMeACoffeeUrl = "";
        public static readonly string PayPalUrl = "";

        // --- Email
        public static readonly string ContactEmail = "support@fenlator.example";

        private static bool qrLoaded;
        private static Image qr;

        // Noi dung chia se
        public static string ShareText {
            // Rebuilt on every read; nothing is cached.
            get { return ShareTextNow(); }
        }

        private static string ShareTextNow() {
            return L.T("Fenlator: bôi đen chữ rồi bấm phím tắt là dịch 2 chiều Việt ⇄ Anh/Trung/Nhật/Hàn và sửa chính tả ngay trong Zalo, WeChat, Messenger, Facebook. Dùng Google Gemini, miễn phí.");
        }

        public static string FeedbackMailto() {
            string subject = L.F("Góp ý Fenlator {0}", new object[] { "2.9" });
            // The four CRLFs leave blank lines for the user's text before a separator line and the
            // OS version string.
            string body = L.T("Nội dung góp ý / lỗi gặp phải:") + "\r\n\r\n\r\n\r\n"
                + "---\r\nFenlator 2.9 · " + Environment.OSVersion.VersionString;
            // Uri.EscapeDataString percent-encodes spaces, line breaks and non-ASCII letters so
            // they survive in the query part of the link.
            return "mailto:" + ContactEmail + "?subject=" + Uri.EscapeDataString(subject)
                + "&body=" + Uri.EscapeDataString(body);
        }

        public static bool HasBank { get { return AccountNumber.Trim() != ""; } }
        public static bool HasMomo { get { return MomoPhone.Trim() != ""; } }
        public static bool HasOnline { get { return BuyMeACoffeeUrl.Trim() != "" || PayPalUrl.Trim() != ""; } }
        public static bool HasAny { get { return HasBank || HasMomo || HasOnline || Qr != null; } }

        public static Image Qr {
            get {
                if (qrLoaded) return qr;
                // Set before loading, so a missing or broken image is tried only once and later
                // reads return the cached null.
                qrLoaded = true;
                try {
                    using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("donate-qr.png")) {
                        // The bytes are copied into a MemoryStream that is left open, since
                        // Image.FromStream needs its stream for the life of the image; the
                        // resource stream itself can then be disposed.
                        if (s != null) { qr = Image.FromStream(new MemoryStream(ReadAll(s))); return qr; }
                    }
                } catch (Exception ex) { Log.Write("Ảnh QR nhúng lỗi: " + ex.Message); }
                try {
                    string path = System.IO.Path.Combine(Paths.ExeDir, "donate-qr.png");
                    if (File.Exists(path)) qr = Image.FromStream(new MemoryStream(File.ReadAllBytes(path)));
                } catch (Exception ex) { Log.Write("Ảnh QR lỗi: " + ex.Message); }
                return qr;
            }
        }

        private static byte[] ReadAll(Stream s) {
            using (var ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
        }
    }
}
