/*
 * Serves every text the setup shows, in the language held in the static Lang field. StartLang and
 * Pick settle that language from a command-line value or, on an uninstall, from a language chosen
 * earlier; Rtl then reads it for layout direction. Translate looks a key up in Texts, takes German
 * from DE when Lang is "de", otherwise takes the column matching Lang's position in LANGS with
 * English as the fallback, and calls string.Format only when arguments are passed. Because Lang is
 * shared static state, texts built elsewhere, such as Payload's damage messages, follow whatever
 * language is set at the moment they are built.
 */
using System;
using System.Collections.Generic;

namespace QROrderSetup
{
    // The setup's texts in its four languages. Texts holds English, Arabic and Persian in the
    // order of LANGS; DE holds the German texts. An unknown key comes back as itself, and an
    // unknown or empty language behaves like English.
    //
    // Arabic and Persian lay out right to left.
    internal static class Strings
    {
        /// <summary>
        /// The position in this array is the column index into Texts' arrays: en 0, ar 1, fa 2,
        /// and NAMES runs parallel to it. "de" sits at 3, past the end of every Texts array, so
        /// German never reads Texts by index and depends on DE instead. A language added to Texts
        /// has to take the matching position here.
        /// </summary>
        public static readonly string[] LANGS = { "en", "ar", "fa", "de" };
        /// <summary>
        /// Rtl matches these exactly and case-sensitively, so only the lowercase codes that Pick
        /// produces count as right to left.
        /// </summary>
        public static readonly string[] RTL = { "ar", "fa" };

        // The language's name in itself, for the chooser. Never translated.
        public static readonly string[] NAMES = { "English", "العربية", "فارسی", "Deutsch" };

        /// <summary>
        /// The current language, read on every Translate call and by Rtl. It is expected to be one
        /// of LANGS in lowercase. A value set without Pick, such as "DE" or "it", is not found in
        /// LANGS, so Translate falls back to the English column and Rtl reports false.
        /// </summary>
        public static string Lang = "en";
        /// <summary>
        /// Computed on each read rather than stored, so it follows any later change to Lang; for
        /// example Lang "fa" gives true and "de" gives false.
        /// </summary>
        public static bool Rtl { get { return Array.IndexOf(RTL, Lang) >= 0; } }
        public static bool Chosen;

        /// <summary>
        /// The arguments fill {0}, {1} and so on in the chosen text, so every language's text for a
        /// key must use the same placeholders. If a text has a placeholder numbered at or beyond
        /// the number of arguments passed, string.Format throws a FormatException.
        /// </summary>
        public static string Translate(string key, params object[] a)
        {
            string[] l;
            // A key missing from Texts comes back unchanged and unformatted, so a misspelled key
            // appears on screen as the key itself instead of failing. A key present only in DE is
            // never found.
            if (!Texts.TryGetValue(key, out l)) return key;
            // -1 for a language not in LANGS, which the next line turns into the English column.
            int i = Array.IndexOf(LANGS, Lang);
            // German is tried first: when Lang is "de" and DE has the key, its text wins.
            // Otherwise the index is used only if it lies in 1..l.Length-1, and 0, -1 and 3 all
            // pick column 0. For example, Lang "ar" gives i 1 and the Arabic text. Lang "de" with
            // a key DE lacks gives i 3, which is not below 3, so English. Lang "xx" gives -1 and
            // English.
            string s = Lang == "de" && DE.ContainsKey(key) ? DE[key] : l[i > 0 && i < l.Length ? i : 0];
            // Without arguments the text is returned as is, so any braces in it stay literal. With
            // arguments, Translate("Copying", 3, 12) in English gives "Copying 3 of 12".
            return a.Length > 0 ? string.Format(s, a) : s;
        }

        /// <summary>
        /// Lists only Texts' keys. German texts use the same keys, and a key that existed only in
        /// DE would not appear here.
        /// </summary>
        public static IEnumerable<string> Keys { get { return Texts.Keys; } }

        // An unknown language is English, never a crash.
        public static string Pick(string l)
        {
            // Null becomes an empty string, and case is folded with the invariant culture, so "AR"
            // and "Ar" both become "ar". The empty string is not in LANGS and ends as "en".
            l = (l ?? "").ToLowerInvariant();
            // The result is one of the four codes in LANGS, which is what Lang, Rtl and Translate
            // rely on.
            return Array.IndexOf(LANGS, l) >= 0 ? l : "en";
        }

        // The starting language for a run of the setup, in order of precedence:
        //   1. A language given on the command line.
        //   2. On an uninstall, a language that was deliberately chosen before.
        //   3. Otherwise English.
        public static string StartLang(bool uninstall, string argLang, string regLang, string regChosen)
        {
            // A non-empty argument wins even when it is unknown: "pt" goes through Pick and yields
            // "en" without looking at the other parameters.
            if (!string.IsNullOrEmpty(argLang)) return Pick(argLang);
            // This applies only to an uninstall, and only when regChosen is exactly "1" and
            // regLang is non-empty; "true" or " 1" do not count. Example: an uninstall with no
            // argLang, regLang "FA" and regChosen "1" gives "fa", while the same values on an
            // install give "en".
            if (uninstall && regChosen == "1" && !string.IsNullOrEmpty(regLang)) return Pick(regLang);
            // An install or update started without a language argument starts in English, whatever
            // was chosen before.
            return "en";
        }

        /// <summary>
        /// Each key maps to three texts in the column order of LANGS: English, Arabic, Persian.
        /// Translate picks them by position, so a missing or swapped entry shows the wrong language
        /// without any error, and an array too short for a column falls back to English for it. An
        /// ampersand in a button text marks the Windows Forms access key, which is why it sits
        /// inside the words of each language. Line breaks are written as \r\n.
        /// </summary>
        private static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]> {
            // The window titles
            { "Title"   , new string[]{ "QR Order Setup", "إعداد QR Order", "نصب‌کنندهٔ QR Order" } },
            { "UnTitle" , new string[]{ "Uninstall QR Order", "إزالة QR Order", "حذف QR Order" } },

            // PAGE 0 — the setup language
            { "LangHead", new string[] { "Setup language", "لغة الإعداد", "زبان نصب‌کننده" } },
            { "LangText", new string[] { "Choose the language for the setup:", "اختر لغة الإعداد:", "زبان نصب‌کننده را انتخاب کنید:" } },

            // PAGE 1 — titles and welcome text (install and update)
            { "Welcome" , new string[]{ "Welcome to QR Order", "مرحباً بك في QR Order", "به QR Order خوش آمدید" } },
            { "UpdateHead", new string[]{ "Update QR Order", "تحديث QR Order", "به‌روزرسانی QR Order" } },
            { "By"      , new string[]{ "by Ixtalia AI", "من صنع Ixtalia AI", "ساخت Ixtalia AI" } },
            { "Version" , new string[]{ "Version {0}", "الإصدار {0}", "نسخهٔ {0}" } },
            { "WelcomeText", new string[]{
                "This installs QR Order on this computer: the order server as a Windows service that starts with Windows, its firewall rules and a link in the Start menu.\r\n\r\nOrders, menu and QR codes are kept in this folder:\r\n{0}",
                "سيُثبّت هذا QR Order على هذا الكمبيوتر: خادم الطلبات كخدمة Windows تبدأ مع Windows، وقواعد الجدار الناري، ورابطاً في قائمة ابدأ.\r\n\r\nتُحفظ الطلبات والقائمة ورموز QR في هذا المجلد:\r\n{0}",
                "این برنامه QR Order را روی این رایانه نصب می‌کند: سرور سفارش به‌صورت سرویس Windows که با Windows روشن می‌شود، قاعده‌های دیوار آتش و یک میان‌بر در منوی Start.\r\n\r\nسفارش‌ها، منو و کدهای QR در این پوشه نگه داشته می‌شوند:\r\n{0}" } },
            { "UpdateText", new string[]{
                "QR Order {0} is installed on this computer. This updates it to version {1}.\r\n\r\nOrders, menu, staff accounts and the printed QR codes are kept.",
                "QR Order {0} مثبّت على هذا الكمبيوتر. سيتم تحديثه إلى الإصدار {1}.\r\n\r\nتبقى الطلبات والقائمة وحسابات الموظفين ورموز QR المطبوعة كما هي.",
                "QR Order {0} روی این رایانه نصب است. این برنامه آن را به نسخهٔ {1} به‌روز می‌کند.\r\n\r\nسفارش‌ها، منو، حساب‌های کارکنان و کدهای QR چاپ‌شده حفظ می‌شوند." } },

            // PAGE 2 — progress
            { "Installing", new string[]{ "Installing QR Order", "جارٍ تثبيت QR Order", "در حال نصب QR Order" } },
            { "Wait"    , new string[]{ "Please wait. Every file is checked against its fingerprint.", "يرجى الانتظار. يُفحص كل ملف مقابل بصمته.", "لطفاً صبر کنید. هر فایل با اثر انگشت دیجیتالش بررسی می‌شود." } },
            { "Stopping", new string[]{ "Stopping the running QR Order…", "جارٍ إيقاف QR Order قيد التشغيل…", "در حال متوقف کردن QR Order که اکنون اجرا می‌شود…" } },
            { "OldSetup", new string[]{ "Removing the earlier QR Order setup (the data stays)…", "جارٍ إزالة التثبيت السابق لـ QR Order (تبقى البيانات)…", "در حال حذف نصب قبلی QR Order (داده‌ها می‌مانند)…" } },
            { "Copying" , new string[]{ "Copying {0} of {1}", "جارٍ نسخ {0} من {1}", "کپی {0} از {1}" } },
            { "Service" , new string[]{ "Setting up the QR Order service, its data folder and the firewall…", "جارٍ إعداد خدمة QR Order ومجلد البيانات والجدار الناري…", "در حال راه‌اندازی سرویس QR Order، پوشهٔ داده و دیوار آتش…" } },

            // PAGE 3
            { "Done"    , new string[]{ "QR Order is ready", "QR Order جاهز", "QR Order آماده است" } },
            { "DoneText", new string[]{
                "QR Order is installed and runs as a Windows service, also after a restart.\r\n\r\nOpen it with «QR Order» in the Start menu. The first time, create the administrator PIN.\r\n\r\nAddress on this computer:\r\n{0}",
                "تم تثبيت QR Order ويعمل كخدمة Windows، حتى بعد إعادة التشغيل.\r\n\r\nافتحه من «QR Order» في قائمة ابدأ. في المرة الأولى أنشئ الرمز السري للمدير.\r\n\r\nالعنوان على هذا الكمبيوتر:\r\n{0}",
                "QR Order نصب شد و به‌صورت سرویس Windows اجرا می‌شود، حتی پس از راه‌اندازی دوباره.\r\n\r\nآن را از «QR Order» در منوی Start باز کنید. بار اول PIN مدیر را بسازید.\r\n\r\nآدرس روی این رایانه:\r\n{0}" } },
            { "OpenNow" , new string[]{ "Open QR Order now (create the administrator PIN)", "افتح QR Order الآن (أنشئ الرمز السري للمدير)", "باز کردن QR Order (ساختن PIN مدیر)" } },

            // FAILURE PAGE
            { "Failed"  , new string[]{ "Setup did not finish", "لم يكتمل الإعداد", "نصب کامل نشد" } },
            // Shown when the setup log was written into another folder instead of the data folder.
            { "LogMoved", new string[]{
                "The setup log was not written into the data folder, because a link (junction, symbolic or hard link) was found there or it could not be checked. The log is here instead:\r\n{0}",
                "لم يُكتب سجل الإعداد في مجلد البيانات، لأنه وُجد فيه رابط (وصلة أو رابط رمزي أو رابط ثابت) أو تعذّر فحصه. السجل موجود هنا بدلاً من ذلك:\r\n{0}",
                "گزارش نصب در پوشهٔ داده‌ها نوشته نشد، چون در آن یک پیوند (اتصال، پیوند نمادین یا پیوند سخت) پیدا شد یا بررسی‌اش ممکن نشد. گزارش به‌جای آن اینجاست:\r\n{0}" } },
            { "FailedText", new string[]{
                "{0}\r\n\r\nThe orders and the menu were not changed. Details:\r\n{1}",
                "{0}\r\n\r\nلم تتغيّر الطلبات والقائمة. التفاصيل:\r\n{1}",
                "{0}\r\n\r\nسفارش‌ها و منو تغییری نکردند. جزئیات:\r\n{1}" } },

            // The supported Windows versions
            { "Need64"  , new string[]{ "QR Order needs 64-bit Windows 10 (version 1809 or newer) or Windows 11.",
              "يحتاج QR Order إلى Windows 10 بنظام 64 بت (الإصدار 1809 أو أحدث) أو Windows 11.",
              "QR Order به Windows 10 از نوع ۶۴ بیتی (نسخهٔ 1809 یا جدیدتر) یا Windows 11 نیاز دارد." } },

            // The setup is older than the installed version
            { "Older"   , new string[]{ "This setup ({0}) is older than the QR Order already installed ({1}). Use the newer setup.",
              "هذا الإعداد ({0}) أقدم من QR Order المثبّت ({1}). استخدم الإعداد الأحدث.",
              "این نصب‌کننده ({0}) از QR Order نصب‌شده ({1}) قدیمی‌تر است. نصب‌کنندهٔ جدیدتر را به کار ببرید." } },

            // Payload marker missing or malformed — a damaged or incomplete setup file
            { "Damaged" , new string[]{ "The setup file is damaged or incomplete. Download it again.",
              "ملف الإعداد تالف أو غير مكتمل. نزّله مرة أخرى.",
              "فایل نصب‌کننده آسیب دیده یا ناقص است. آن را دوباره بارگیری کنید." } },

            // Asked when the user presses Cancel while installing
            { "StopAsk" , new string[]{ "Stop the installation?", "هل تريد إيقاف التثبيت؟", "نصب متوقف شود؟" } },

            // Buttons
            { "Next"    , new string[]{ "&Next >", "ال&تالي", "&بعدی" } },
            { "Install" , new string[]{ "&Install", "&تثبيت", "&نصب" } },
            { "Update"  , new string[]{ "&Update", "ت&حديث", "به‌&روزرسانی" } },
            { "Finish"  , new string[]{ "&Finish", "&إنهاء", "&پایان" } },
            { "Close"   , new string[]{ "&Close", "إ&غلاق", "&بستن" } },
            { "Cancel"  , new string[]{ "Cancel", "إلغاء", "لغو" } },

            // UNINSTALL. Says plainly: the order data stays unless explicitly asked for
            { "Uninstall", new string[]{ "&Uninstall", "إ&زالة", "&حذف" } },
            { "UnText"  , new string[]{
                "This stops QR Order and removes its Windows service, firewall rules, Start-menu link and program files.\r\n\r\nThe order data (orders, menu, QR codes, staff accounts) stays for a later install, unless you tick the box below. Folder:\r\n{0}",
                "سيوقف هذا QR Order ويزيل خدمة Windows الخاصة به وقواعد الجدار الناري ورابط قائمة ابدأ وملفات البرنامج.\r\n\r\nتبقى بيانات الطلبات (الطلبات والقائمة ورموز QR وحسابات الموظفين) لتثبيت لاحق، إلا إذا حدّدت المربع أدناه. المجلد:\r\n{0}",
                "این کار QR Order را متوقف می‌کند و سرویس Windows، قاعده‌های دیوار آتش، میان‌بر منوی Start و فایل‌های برنامه را حذف می‌کند.\r\n\r\nداده‌های سفارش (سفارش‌ها، منو، کدهای QR، حساب‌های کارکنان) برای نصب بعدی می‌مانند، مگر اینکه گزینهٔ زیر را علامت بزنید. پوشه:\r\n{0}" } },
            { "UnDel"   , new string[]{ "Also &delete the order data (cannot be undone)", "احذف بيانات الطلبات &أيضاً (لا يمكن التراجع)", "&داده‌های سفارش هم حذف شود (برگشت‌پذیر نیست)" } },
            { "UnConfirm", new string[]{ "Delete the order data for good?\r\n\r\nFolder:\r\n{0}", "هل تريد حذف بيانات الطلبات نهائياً؟\r\n\r\nالمجلد:\r\n{0}", "داده‌های سفارش برای همیشه حذف شود؟\r\n\r\nپوشه:\r\n{0}" } },
            { "UnDone"  , new string[]{ "QR Order was removed.", "تمت إزالة QR Order.", "QR Order حذف شد." } },
            { "UnKept"  , new string[]{ "QR Order was removed. The order data is still in:\r\n{0}", "تمت إزالة QR Order. لا تزال بيانات الطلبات في:\r\n{0}", "QR Order حذف شد. داده‌های سفارش هنوز در این پوشه است:\r\n{0}" } },
            { "UnLinkKept", new string[]{
                "QR Order was removed, but the order data was NOT deleted: its folder holds a link (a junction or symbolic link) to another place, or it could not be checked, so nothing in it was changed. Remove that link as an administrator, then delete the folder yourself. Folder:\r\n{0}",
                "تمت إزالة QR Order، لكن بيانات الطلبات لم تُحذف: مجلدها يحتوي على رابط (وصلة أو رابط رمزي) إلى مكان آخر، أو تعذّر فحصه، لذلك لم يُغيَّر أي شيء فيه. أزِل هذا الرابط بصلاحيات المسؤول، ثم احذف المجلد بنفسك. المجلد:\r\n{0}",
                "QR Order حذف شد، اما داده‌های سفارش حذف نشد: پوشهٔ آن یک پیوند (اتصال یا پیوند نمادین) به جای دیگری دارد یا بررسی‌اش ممکن نشد، پس هیچ چیز در آن تغییر نکرد. آن پیوند را با دسترسی مدیر بردارید و سپس پوشه را خودتان حذف کنید. پوشه:\r\n{0}" } },
            { "UnDataLeft", new string[]{
                "QR Order was removed, but the order data could not be deleted completely. What is left is still in:\r\n{0}",
                "تمت إزالة QR Order، لكن تعذّر حذف بيانات الطلبات بالكامل. ما تبقّى لا يزال في:\r\n{0}",
                "QR Order حذف شد، اما همهٔ داده‌های سفارش حذف نشد. آنچه مانده هنوز در این پوشه است:\r\n{0}" } },
            { "UnReboot", new string[]{
                "{0} file(s) were still in use; Windows removes them at the next restart.",
                "بعض الملفات ({0}) كانت قيد الاستخدام؛ سيزيلها Windows عند إعادة التشغيل التالية.",
                "{0} فایل هنوز در حال استفاده بود؛ Windows آن‌ها را در راه‌اندازی دوبارهٔ بعدی حذف می‌کند." } },
            // UPDATING through a downloaded and checked setup
            { "UpdNone", new string[]{ "No checked update is waiting. In QR Order: Settings > Updates > Download and install, then try again.", "لا يوجد تحديث مفحوص بانتظارك. في QR Order: الإعدادات ← التحديثات ← نزّل وثبّت، ثم أعد المحاولة.", "به‌روزرسانی بررسی‌شده‌ای منتظر نیست. در QR Order: تنظیمات ← به‌روزرسانی‌ها ← بارگیری و نصب، سپس دوباره امتحان کنید." } },
            { "UpdBad", new string[]{ "The downloaded update was not used: {0}", "لم يُستخدم التحديث المُنزَّل: {0}", "به‌روزرسانی بارگیری‌شده استفاده نشد: {0}" } },
            { "UnFailed"  , new string[]{ "Uninstall did not finish: {0}", "لم تكتمل الإزالة: {0}", "حذف کامل نشد: {0}" } }
        };

        // The German texts, by the same keys as Texts.
        private static readonly Dictionary<string, string> DE = new Dictionary<string, string> {
            { "Title"   , "Installation von QR Order" },
            { "UnTitle" , "QR Order deinstallieren" },
            { "LangHead", "Installationssprache" },
            { "LangText", "Wählen Sie die Sprache für die Installation:" },
            { "Welcome" , "Willkommen bei QR Order" },
            { "UpdateHead", "QR Order aktualisieren" },
            { "By"      , "von Ixtalia AI" },
            { "Version" , "Version {0}" },
            { "WelcomeText", "Hiermit wird QR Order auf diesem Computer installiert: der Bestellserver als Windows-Dienst, der mit Windows startet, seine Firewall-Regeln und eine Verknüpfung im Startmenü.\r\n\r\nBestellungen, Speisekarte und QR-Codes werden in diesem Ordner gespeichert:\r\n{0}" },
            { "UpdateText", "QR Order {0} ist auf diesem Computer installiert. Hiermit wird es auf Version {1} aktualisiert.\r\n\r\nBestellungen, Speisekarte, Personalkonten und die gedruckten QR-Codes bleiben erhalten." },
            { "Installing", "QR Order wird installiert" },
            { "Wait"    , "Bitte warten. Jede Datei wird mit ihrer Prüfsumme abgeglichen." },
            { "Stopping", "Das laufende QR Order wird beendet…" },
            { "OldSetup", "Die frühere Installation von QR Order wird entfernt (die Daten bleiben erhalten)…" },
            { "Copying" , "Datei {0} von {1} wird kopiert" },
            { "Service" , "Der QR-Order-Dienst, sein Datenordner und die Firewall werden eingerichtet…" },
            { "Done"    , "QR Order ist bereit" },
            { "DoneText", "QR Order ist installiert und läuft als Windows-Dienst, auch nach einem Neustart.\r\n\r\nÖffnen Sie es über „QR Order“ im Startmenü. Legen Sie beim ersten Mal die Administrator-PIN fest.\r\n\r\nAdresse auf diesem Computer:\r\n{0}" },
            { "OpenNow" , "QR Order jetzt öffnen (Administrator-PIN festlegen)" },
            { "Failed"  , "Die Installation wurde nicht abgeschlossen" },
            { "LogMoved", "Das Installationsprotokoll wurde nicht in den Datenordner geschrieben, weil dort eine Verknüpfung (Junction, symbolische oder feste Verknüpfung) gefunden wurde oder er nicht geprüft werden konnte. Das Protokoll liegt stattdessen hier:\r\n{0}" },
            { "FailedText", "{0}\r\n\r\nBestellungen und Speisekarte wurden nicht verändert. Details:\r\n{1}" },
            { "Need64"  , "QR Order benötigt Windows 10 (64 Bit, Version 1809 oder neuer) oder Windows 11." },
            { "Older"   , "Diese Installationsdatei ({0}) ist älter als das bereits installierte QR Order ({1}). Verwenden Sie die neuere Installationsdatei." },
            { "Damaged" , "Die Installationsdatei ist beschädigt oder unvollständig. Laden Sie sie erneut herunter." },
            { "StopAsk" , "Installation abbrechen?" },
            { "Next"    , "&Weiter >" },
            { "Install" , "&Installieren" },
            { "Update"  , "&Aktualisieren" },
            { "Finish"  , "&Fertig stellen" },
            { "Close"   , "&Schließen" },
            { "Cancel"  , "Abbrechen" },
            { "Uninstall", "&Deinstallieren" },
            { "UnText"  , "Hiermit wird QR Order beendet; der Windows-Dienst, die Firewall-Regeln, die Verknüpfung im Startmenü und die Programmdateien werden entfernt.\r\n\r\nDie Bestelldaten (Bestellungen, Speisekarte, QR-Codes, Personalkonten) bleiben für eine spätere Installation erhalten, sofern Sie unten nicht das Kontrollkästchen aktivieren. Ordner:\r\n{0}" },
            { "UnDel"   , "Bestelldaten ebenfalls &löschen (kann nicht rückgängig gemacht werden)" },
            { "UnConfirm", "Die Bestelldaten endgültig löschen?\r\n\r\nOrdner:\r\n{0}" },
            { "UnDone"  , "QR Order wurde entfernt." },
            { "UnKept"  , "QR Order wurde entfernt. Die Bestelldaten befinden sich weiterhin in:\r\n{0}" },
            { "UnLinkKept", "QR Order wurde entfernt, die Bestelldaten wurden jedoch NICHT gelöscht: Der Datenordner enthält eine Verknüpfung (Junction oder symbolische Verknüpfung) zu einem anderen Ort oder konnte nicht geprüft werden, daher wurde darin nichts verändert. Entfernen Sie diese Verknüpfung als Administrator und löschen Sie den Ordner danach selbst. Ordner:\r\n{0}" },
            { "UnDataLeft", "QR Order wurde entfernt, die Bestelldaten konnten jedoch nicht vollständig gelöscht werden. Der Rest befindet sich weiterhin in:\r\n{0}" },
            { "UnReboot", "{0} Datei(en) waren noch in Verwendung; Windows entfernt sie beim nächsten Neustart." },
            { "UpdNone" , "Es wartet kein geprüftes Update. Öffnen Sie in QR Order Einstellungen > Updates > Herunterladen und installieren und versuchen Sie es dann erneut." },
            { "UpdBad"  , "Das heruntergeladene Update wurde nicht verwendet: {0}" },
            { "UnFailed", "Die Deinstallation wurde nicht abgeschlossen: {0}" }
        };
    }
}
