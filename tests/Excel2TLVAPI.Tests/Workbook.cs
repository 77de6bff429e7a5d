/*
 * Builds test workbooks in a temporary folder: Sheet adds named sheets and fills them, Save writes
 * the book there and returns its path, and Dispose releases the book and deletes the folder.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using ClosedXML.Excel;

namespace Excel2TLVAPI.Tests
{
    /// <summary>
    /// Builds small configuration workbooks at test time, every cell stored as text.
    /// </summary>
    internal sealed class Workbook : IDisposable
    {
        public static readonly string[] Header = { "TAG", "VALUE", "LEN", "FORMAT", "COMMENTS" };
        private readonly XLWorkbook mBook = new XLWorkbook();
        /// <summary>
        /// Each instance gets its own newly created temporary subdirectory, so saved files from
        /// different workbooks never collide.
        /// </summary>
        public string Folder { get; } = Directory.CreateTempSubdirectory("e2t").FullName;

        public Workbook Sheet(string name, params string[][] rows)
        {
            IXLWorksheet sheet = mBook.AddWorksheet(name);
            // ClosedXML cells are 1-based, so array entry [0][0] lands in A1; shorter rows simply
            // leave their trailing cells empty.
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    sheet.Cell(r + 1, c + 1).SetValue(rows[r][c]);
            return this;
        }

        public string Save(string name = "config.xlsx")
        {
            string path = Path.Combine(Folder, name);
            mBook.SaveAs(path);
            return path;
        }

        public static string[] Row(params string[] cells) => cells;

        /// <summary>The device file body form: version byte, SHA-1 of the body, body.</summary>
        public static string Signed(string body) =>
            "AA" + Convert.ToHexString(SHA1.HashData(Convert.FromHexString(body))) + body;

        public void Dispose()
        {
            mBook.Dispose();
            // The recursive delete also removes every file Save wrote.
            Directory.Delete(Folder, true);
        }
    }
}
