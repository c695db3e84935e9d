/*
 * Extension helpers for reading CSV text. FindRecord locates the first line whose first
 * comma-separated field equals a given header, and GetInstitutionCode joins chosen fields of that
 * record into one string, filling missing positions with empty text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace RemoteSignatureClientService.Models
{
    /// <summary>
    /// SignaturePrescriptionFacadeで使用する拡張メソッド
    /// </summary>
    internal static class SignatureFacadeUtility
    {
        /// <summary>
        /// 検索します（",(カンマ)始まりである"単一"のみ）
        /// </summary>
        /// <param name="textAll"></param>
        /// <param name="rowHeader"></param>
        /// <returns></returns>
        public static string[]? FindRecord(this string textAll, string rowHeader)
        {
            // An empty or null header throws ArgumentNullException before the text is read.
            if (string.IsNullOrEmpty(rowHeader))
            {
                throw new ArgumentNullException();
            }

            using var reader = new StringReader(textAll);
            string line;
            while ((line = reader.ReadLine()) is not null)
            {
                // Fields are split on every comma with no quote handling. For lines "1,A" and
                // "IR,B" with header "IR" the result is ["IR","B"]; the method returns null when
                // no line matches.
                var record = line.Split(',');
                if (record.ElementAtOrDefault(0) != rowHeader)
                    continue;

                return record;
            }

            return null;
        }

        /// <summary>
        /// CSVの行から医療機関コードを取得する
        /// </summary>
        /// <param name="record">CSVの行</param>
        /// <param name="indexes">product項目が10桁のときはproductの1~11桁の順序で上位桁から順序を指定、名称付き診療報酬項目コードの場合は1,2つ入れても１０桁で足りない時は空文字列で埋める</param>
        /// <returns>医療機関コード</returns>
        public static string GetInstitutionCode(this string[] record, params int[] indexes)
        {
            // For record ["h","13","1","1234567"] and indexes 1, 2, 3 the result is "1311234567";
            // an index past the end adds nothing.
            var km = new List<string>();
            foreach (var index in indexes)
            {
                km.Add(record.GetElement(index, string.Empty));
            }
            return string.Join("", km.ToArray());
        }
        private static string GetElement(this string[] array, int index, string? defaultValue = null)
        {
            return array.Length <= index
                ? defaultValue
                : array[index];
        }
    }
}
