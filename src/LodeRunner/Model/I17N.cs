/*
 * Holds the current display language and serves text rows from DB.TextTable in that language. DB
 * calls Prepare after each table load to turn literal backslash-n sequences into line breaks in
 * every language column. GetText then picks the column for Code, falling back to EN and then to
 * English. ChangeLanguage swaps the font that the shared "Lang" font reference points to, then
 * updates Code and dispatches LanguageChanged. The stage title and clear helpers choose a format
 * text by stage range and fill it with the stage number modulo 1000.
 */
using UnityEngine;
using Melvezo;
using LodeRunner.Common;

namespace LodeRunner.Model
{
    public static class I17N
    {
        //=============================================================================
        // Public Properties/Evnets
        //=============================================================================

        public static LangCode Code { get; private set; }

        //=============================================================================
        // Public Types
        //=============================================================================

        public class LanguageChanged : MessageBase { }

        //=============================================================================
        // Public Methods
        //=============================================================================

        public static void Prepare()
        {
            // Every language column of every row is rewritten in place; for example, a backslash
            // followed by n becomes a single newline character.
            for (int i = 0; i < DB.TextTable.Rows.Count; ++i)
            {
                TextRow textRow = DB.TextTable.Rows[i];
                textRow.English = ProcessText(textRow.English);
                textRow.KO = ProcessText(textRow.KO);
        		textRow.EN = ProcessText(textRow.EN);
        		textRow.ZH = ProcessText(textRow.ZH);
        		textRow.JA = ProcessText(textRow.JA);
                textRow.IT = ProcessText(textRow.IT);
                textRow.FR = ProcessText(textRow.FR);
                textRow.ES = ProcessText(textRow.ES);
                textRow.DE = ProcessText(textRow.DE);
                textRow.TH = ProcessText(textRow.TH);
            }
        }

        public static void ChangeLanguage(LangCode code)
        {
            // When the code is unchanged there is no font swap and no LanguageChanged message.
            if (Code == code)
                return; // Same language.

            // The font is swapped before Code changes and the message goes out, so listeners that
            // redraw on LanguageChanged already get the new font.
            SwitchLangFont(code.ToString());

            Code = code;
            new LanguageChanged().Dispatch();
        }

        public static void RestoreEditorFont()
        {
            // Does nothing outside the editor. In the editor it points the shared font at the KO
            // font but leaves Code unchanged.
            if (!Application.isEditor)
                return;

            SwitchLangFont(LangCode.KO.ToString());
        }

        // Super simple!
        public static string GetText(string textId)
        {
            // An unknown id yields an empty string rather than null.
            TextRow row = DB.TextTable[textId];

            if (row == null)
                return string.Empty;

            return SelectLanguage(row);
        }

        public static string GetStageTitleText(int stageNumber)
        {
            string format;
            if (DB.IsNormalStage(stageNumber))
            {
				format = GetText("id1106");
            }
            else if (DB.IsChampionshipStage(stageNumber))
            {
                format = GetText("id1107");
            }
            else if (DB.IsDailyStage(stageNumber))
            {
                format = GetText("id1108");
            }
            else if (DB.IsClassicStage(stageNumber))
            {
                format = GetText("id1109");
            }
            else if (DB.IsDevStage(stageNumber))
            {
                format = GetText("id1106");
            }
            else if (DB.IsTestPlayStage(stageNumber))
            {
                format = GetText("id1110");
            }
            else if(DB.IsRandomStage(stageNumber))
            {
                format = GetText("id1112");
            }
            else
            {
                Debug.LogWarning("Unknown stage number. Use normal stage title text.");
				format = GetText("id1106");
            }

            // Only the last three digits are shown; for example, 1023 gives 23 and 7001 gives 1.
            // The chosen text is used as a format string with that number as {0}.
            return string.Format(format, stageNumber % 1000);
        }

        /// <summary>
        /// The range checks come before the test-play check, so a normal, championship, daily or
        /// classic number gets its own text even during test play. A dev number gets id1105 only
        /// while test play is on; otherwise it falls through to the warning and the normal text.
        /// </summary>
        public static string GetStageClearText(int stageNumber)
        {
            string format;
            if (DB.IsChampionshipStage(stageNumber))
            {
                format = GetText("id1102");
            }
            else if (DB.IsDailyStage(stageNumber))
            {
                format = GetText("id1103");
            }
            else if (DB.IsClassicStage(stageNumber))
            {
                format = GetText("id1104");
            }
            else if (DB.IsNormalStage(stageNumber))
            {
                format = GetText("id1101");
            }
            else if (AppStateModule.IsTestPlay())
            {
                format = GetText("id1105");
            }
            else if(DB.IsRandomStage(stageNumber))
            {
                format = GetText("id1113");
            }
            else
            {
                Debug.LogWarning("Unknown stage number. Use normal stage clear text.");
                format = GetText("id1101");
            }

            return string.Format(format, stageNumber % 1000);
        }

        //=============================================================================
        // Private Methods
        //=============================================================================

        private static string ProcessText(string str)
        {
            str = str.Replace("\\n", "\n");
            return str;
        }

        // NOTE: Dependent on the value in the Code enum.
        private static string SelectLanguage(TextRow row)
        {
            // KO returns its column directly, even when that column is empty, with no fallback.
            if (Code == LangCode.KO)
                return row.KO;

            // Codes not listed in the switch keep the EN column. Any empty result falls back to EN
            // and then to English; for example, an empty FR cell shows the EN text.
            string ret = row.EN;
            switch (Code)
            {
                case LangCode.EN: ret = row.EN; break;
                case LangCode.ZH: ret = row.ZH; break;
                case LangCode.JA: ret = row.JA; break;
                case LangCode.IT: ret = row.IT; break;
                case LangCode.FR: ret = row.FR; break;
                case LangCode.ES: ret = row.ES; break;
                case LangCode.DE: ret = row.DE; break;
                case LangCode.TH: ret = row.TH; break;
            }

            if (!string.IsNullOrEmpty(ret))
                return ret;

            if (!string.IsNullOrEmpty(row.EN))
                return row.EN;

            // Last fallback.
            return row.English;
        }

        private static UIFont LoadFont(string fontCode)
        {
            string path = "FontRef_" + fontCode;

            // Loads the prefab named "FontRef_" plus the code from Resources and takes its UIFont
            // component.
            GameObject go = Resources.Load<GameObject>(path);
            return go.GetComponent<UIFont>();
        }

        private static void SwitchLangFont(string fontCode)
        {
            // Points the shared "FontRef_Lang" font at the language-specific font, so widgets that
            // use the shared font pick it up through the replacement link.
            UIFont langFont = LoadFont("Lang");
            langFont.replacement = LoadFont(fontCode);
        }
    }
}
