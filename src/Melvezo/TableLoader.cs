/*
 * Loads CSV tables from Resources. LoadCSV splits the text into non-empty lines and checks the
 * first two rows, column names and column types, against the ones a subclass expects, recording
 * where each expected column sits in the file. ParseLine splits a data line with COMMA_SEPARATORS
 * and rejoins quoted fields that held commas. The Read helpers convert single field strings split
 * with BAR_SEPARATORS.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melvezo
{

    public class TableLoader
    {
        /// <summary>
        /// ColumnIndices[i] is the file column that holds the i-th expected column.
        /// BuildColumnIndex rebuilds it on every LoadCSV.
        /// </summary>
        protected List<int> ColumnIndices;

        public static string[] ParseLine(string line)
        {
            int quoteBeginIndex = -1;
            int moveCount = 0;

            string[] parts = line.Split(Separator.COMMA_SEPARATORS);

            // Trace for a,"b,c",d: the split gives a, "b, c", d. The piece "b opens a quote, c" is
            // appended to it and closes the quote, giving b,c with its quotes removed. d then
            // shifts left one slot, and the result is a, b,c, d.
            for (int i = 0; i < parts.Length; ++i)
            {
                // Every piece after a merged field is written moveCount slots further left.
                int overwriteIndex = i - moveCount;
                parts[overwriteIndex] = parts[i];
                string node = parts[overwriteIndex];

                // Inside an open quote each piece is appended back to the quoted field with its
                // comma restored. If the quote never closes, the rest of the line ends up in that
                // field with its leading quote kept.
                if (quoteBeginIndex > -1)
                {
                    parts[quoteBeginIndex] = parts[quoteBeginIndex] + "," + node;
                    ++moveCount;

                    // 큰 따옴표로 시작한 value인데 이번 값이 큰 따옴표로 끝나면 제자리로 돌리고 따옴표를 지운다.
                    if (node.Length > 0)
                    {
                        if (node[node.Length - 1] == '"')
                        {
                            parts[quoteBeginIndex] = parts[quoteBeginIndex].Substring(1, parts[quoteBeginIndex].Length - 2);
                            quoteBeginIndex = -1;
                        }
                    }
                }
                else if (node.Length > 0)
                {
                    // 큰 따옴표로 시작하는지 체크 // 닫히지 않으면 다음 조각들도 그만큼 반복해야 하기 때문에 캐치.
                    if (node.Length > 1 && node[0] == '"' && node[node.Length - 1] == '"')
                        parts[overwriteIndex] = node.Substring(1, node.Length - 2);
                    else if (node[0] == '"')
                    {
                        quoteBeginIndex = overwriteIndex;
                    }
                }
            }

            // Drops the slots freed by merging.
            System.Array.Resize(ref parts, parts.Length - moveCount);
            return parts;
        }

        /// <summary>
        /// 빼먹지 않기 위해 header를 검사하고 읽어들임
        /// </summary>
        protected string[] LoadCSV(string resourcesPath, string firstLine, string secondLine)
        {
            string text = ResourcesEx.LoadTextResource(resourcesPath);
            string[] lines = text.Split(Separator.LINE_SEPARATORS, System.StringSplitOptions.RemoveEmptyEntries);

            // Callers get null both here and on a header mismatch.
            if (lines.Length < 2)
            {
                Debug.LogError("TableLoaderBase.LoadCSV(): CSV Format Invalid: " + resourcesPath);
                return null;
            }

            // val1, val2, ... # header 검사
            // INT32, STRING, ... # Type 검사
            // i, s, ... # CSV 데이터

            if (BuildColumnIndex(lines, firstLine, secondLine) == false)
            {
                Debug.LogError("TableLoaderBase.LoadCSV(): CSV Format Invalid: " + resourcesPath);
                return null;
            }

            // The returned lines still include the two header rows, so data starts at index 2.
            return lines;
        }

        /// <summary>
        /// "1.2|3.4" 과 같은 형태의 문자열을 Vector2로 파싱해서 반환
        /// </summary>
        protected Vector2 ReadVector2(string value)
        {
            // float.Parse uses the current culture. Fewer than two tokens throw
            // IndexOutOfRangeException, and extra tokens are ignored.
            var splitted = value.Split(Separator.BAR_SEPARATORS, System.StringSplitOptions.RemoveEmptyEntries);
            float x = float.Parse(splitted[0]);
            float y = float.Parse(splitted[1]);

            return new Vector2(x, y);
        }

        /// <summary>
        /// "1.2|3.4|5.6" 과 같은 형태의 문자열을 Vector3로 파싱해서 반환
        /// </summary>
        protected Vector3 ReadVector3(string value)
        {
            var tokens = value.Split(Separator.BAR_SEPARATORS, System.StringSplitOptions.RemoveEmptyEntries);
            float x = float.Parse(tokens[0]);
            float y = float.Parse(tokens[1]);
            float z = float.Parse(tokens[2]);

            return new Vector3(x, y, z);
        }

        /// <summary>
        /// "A|B|C" 과 같은 형태의 CSV 필드 문자열을 List로 파싱해서 반환
        /// </summary>
        protected List<string> ReadStringList(string value)
        {
            var splitted = value.Split(Separator.BAR_SEPARATORS, System.StringSplitOptions.RemoveEmptyEntries);
            var list = new List<string>(splitted.Length);

            for (int i = 0; i < splitted.Length; ++i)
            {
                var token = splitted[i];
                // Empty pieces are dropped before trimming, so a whitespace-only piece survives as
                // an empty string.
                list.Add(token.Trim());
            }

            return list;
        }

        /// <summary>
        /// "A|B|C" 과 같은 형태의 CSV 필드 문자열을 HashSet으로 파싱해서 반환
        /// </summary>
        protected HashSet<string> ReadStringSet(string value)
        {
            var splitted = value.Split(Separator.BAR_SEPARATORS, System.StringSplitOptions.RemoveEmptyEntries);
            var set = new HashSet<string>();

            for (int i = 0; i < splitted.Length; ++i)
            {
                var token = splitted[i];
                // Duplicate tokens collapse after trimming.
                set.Add(token.Trim());
            }

            return set;
        }

        /// <summary>
        /// string을 enum으로 파싱.
        /// </summary>
        protected T ReadEnum<T>(string str)
        {
            // Null or empty input returns default(T), the enum's zero value.
            if (str.IsNullOrEmpty())
                return default(T);

            if (str.IndexOf('|') != -1)
            {
                // Turns "A|B" into "A,B", the comma-separated form that System.Enum.Parse accepts
                // for flag combinations.
                str = str.Replace('|', ',');
            }

            object obj = EnumEx.Parse(typeof(T), str, true);

            if (obj == null)
            {
                Debug.LogWarning("Invalid String for " + typeof(T).Name + ": " + str);
                return default(T);
            }

            return (T)obj;
        }

        /// <summary>
        /// Each expected name must appear in the file header by exact match, and the file's type at
        /// that position must equal the expected type. Extra or reordered file columns are allowed.
        /// Example: expected id,name with INT32,STRING against a file header name,id with
        /// STRING,INT32 gives ColumnIndices 1, 0.
        /// </summary>
        private bool BuildColumnIndex(string[] lines, string firstLine, string secondLine)
        {
            string[] colNames = firstLine.Split(Separator.COMMA_SEPARATORS);
            string[] colTypes = secondLine.Split(Separator.COMMA_SEPARATORS);
            string[] incomeColNames = lines[0].Split(Separator.COMMA_SEPARATORS);
            string[] incomeColTypes = lines[1].Split(Separator.COMMA_SEPARATORS);

            ColumnIndices = new List<int>(colNames.Length);

            for (int i = 0; i < colNames.Length; ++i)
            {
                string name = colNames[i];
                // firstLine and secondLine must list the same number of columns.
                string type = colTypes[i];
                int index = System.Array.IndexOf(incomeColNames, name);

                if (index == -1)
                    return false;

                if (incomeColTypes[index] != type)
                    return false;

                ColumnIndices.Add(index);
            }

            return true;
        }
    }

}
