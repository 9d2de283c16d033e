using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using iTextSharp.text;
using iTextSharp.text.pdf;
using NUnit.Framework;
using ZenvoRio;

namespace VelveFen.Tests
{
    /// <summary>
    /// Drops case zips into the watched folder of one running converter and waits for the outcome.
    /// </summary>
    public class ConverterTests
    {
        /// <summary>
        /// Static and started once, so files and zips left by one test are still in the folders
        /// when the next one runs.
        /// </summary>
        private static VelveFener converter;

        [OneTimeSetUp]
        public void StartConverter()
        {
            converter = new VelveFener();
            converter.Debug();
        }

        [Test, Order(1)]
        public void NewDownloadGivesBookmarkedPdfAndTakesACoupon()
        {
            // With one coupon in, the last assert sees it taken; the count comes back as the
            // string 0.
            StandIns.SetBalance(1);
            Drop("new case.zip", "Exhibit File", "Jane Doe", "123-45-6789");

            var reader = new PdfReader(WaitFor(Dated("Exhibits Jane Doe.pdf")));
            // The two exhibits supply three of the four pages: one from a.pdf and two from b.pdf.
            Assert.AreEqual(4, reader.NumberOfPages);
            string bookmarks = string.Join("|", SimpleBookmark.GetBookmark(reader).Select(b => (string)b["Title"]));
            // GetBookmark returns the top-level outlines; joining their titles lets one prefix
            // check also check their order.
            StringAssert.StartsWith("Table of Contents|A. Payment Documents/Decisions|B. Jurisdictional", bookmarks);
            // Program.Source is joined without a separator here and in Dated, so these paths need
            // it to end in one.
            Assert.IsTrue(File.Exists(Program.Source + "Completed ZIPs/new case.zip"));
            Assert.AreEqual("0", API.GetCouponCount());
        }

        [Test, Order(2)]
        public void SameCaseAgainIsAReDownload()
        {
            // With no coupon left, the repeat still gives a PDF and the count stays 0, so a
            // re-download takes no coupon.
            StandIns.SetBalance(0);
            // Downloaded again, it comes under the same file name, the first zip having moved away.
            Drop("new case.zip", "Exhibit File", "Jane Doe", "123-45-6789");

            Assert.AreEqual(4, new PdfReader(WaitFor(Dated("Exhibits Jane Doe (1).pdf"))).NumberOfPages);
            Assert.IsTrue(File.Exists(Program.Source + "Completed ZIPs/new case (1).zip"));
            Assert.AreEqual("0", API.GetCouponCount());
        }

        [Test]
        public void IncompleteDownloadIsConvertedOnceComplete()
        {
            StandIns.SetBalance(1);
            byte[] zip = File.ReadAllBytes(Build("incomplete.zip", "Exhibit File", "Richard Roe", "111-22-3333"));
            // Keeping only the first half drops the zip's central directory at the end of the
            // file, so it cannot be read as an archive yet.
            File.WriteAllBytes(Program.Source + "incomplete.zip", zip.Take(zip.Length / 2).ToArray());
            // The first try unpacks after ten seconds and fails; the zip is complete before the next.
            Thread.Sleep(14000);
            File.WriteAllBytes(Program.Source + "incomplete.zip", zip);

            Assert.AreEqual(4, new PdfReader(WaitFor(Dated("Exhibits Richard Roe.pdf"))).NumberOfPages);
        }

        [TestCase("Exhibit File", 0, "no coupon.zip", "Exhibits John Roe.pdf", "No Coupon ZIPs", "Unable to convert due to no coupon available")]
        [TestCase("Multimedia Files", 1, "multimedia.zip", "Multimedia John Roe.pdf", "Completed ZIPs", "Multimedia Unable to Convert")]
        [TestCase("Claim Summary", 1, "unknown.zip", null, "Completed ZIPs", "Unhandled error level 1: Claim Summary")]
        public void OutcomeWithoutPdfIsAReport(string title, int balance, string zip, string report, string zipFolder, string message)
        {
            StandIns.SetBalance(balance);
            Drop(zip, title, "John Roe", "987-65-4321");

            // A null report means the output sits beside the zip under the zip's name with no date
            // prefix, so unknown.zip gives unknown.pdf.
            string path = report == null ? Program.Source + zip.Replace(".zip", ".pdf") : Dated(report);
            // The report is read as text, so these outcomes must write a file that begins with the
            // plain message.
            StringAssert.StartsWith(message, File.ReadAllText(WaitFor(path)));
            Assert.IsTrue(File.Exists(Program.Source + zipFolder + "/" + zip));
        }

        private static string Dated(string name)
        {
            return Program.Source + DateTime.Today.ToString("yyyy-MM-dd") + " " + name;
        }

        private static string WaitFor(string path)
        {
            // Polls every half second, up to 120 times (about a minute), before the assert fails
            // with the path as its message.
            for (int i = 0; i < 120 && !File.Exists(path); i++)
                Thread.Sleep(500);
            Thread.Sleep(500);
            Assert.IsTrue(File.Exists(path), path);
            return path;
        }

        private static void Drop(string name, string title, string claimant, string ssn)
        {
            // Built elsewhere and then moved in, unlike the incomplete-download test, which writes
            // into the watched folder; File.Move throws if the name is already taken.
            File.Move(Build(name, title, claimant, ssn), Program.Source + name);
        }

        /// <summary>
        /// Writes a case zip like the claims service's: a summary sheet, a title and an exhibit
        /// table whose two sections link a one-page and a two-page PDF (the second page turned).
        /// </summary>
        private static string Build(string name, string title, string claimant, string ssn)
        {
            string header = "<tr><th>Exhibit</th><th>Description</th><th>Source</th><th>From</th><th>To</th><th>Received</th><th>Pages</th></tr>";
            string html = "<html><body><span class=\"twoHundredPercent\">" + title + "</span>"
                + "<span class=\"app-sum-item-label\">Claimant:</span><span class=\"app-sum-item-value\">" + claimant + "</span>"
                + "<span class=\"app-sum-item-label\">Claimant SSN:</span><span class=\"app-sum-item-value\">" + ssn + "</span>"
                + "<div id=\"exhibitA\"><table>" + header + Row("1A", "Notice of Award", "a.pdf", 1)
                + header + Row("1B", "Hearing Notice", "b.pdf", 2) + "</table></div></body></html>";

            string zip = Path.Combine(Path.GetTempPath(), name);
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(archive.CreateEntry("index.html").Open()))
                    writer.Write(html);
                WritePdf(archive, "Docs/a.pdf", 1);
                WritePdf(archive, "Docs/b.pdf", 2);
            }
            return zip;
        }

        private static string Row(string id, string description, string file, int pages)
        {
            // The link points into Docs/, matching the entry names that Build passes to WritePdf.
            return "<tr><td>" + id + "</td><td><a href=\"./Docs/" + file + "\">" + description + "</a></td><td>SSA</td>"
                + "<td>01/01/2024</td><td>02/01/2024</td><td>03/01/2024</td><td>" + pages + "</td></tr>";
        }

        private static void WritePdf(ZipArchive archive, string name, int pages)
        {
            using (Stream stream = archive.CreateEntry(name).Open())
            {
                var document = new Document(PageSize.Letter);
                PdfWriter.GetInstance(document, stream);
                document.Open();
                for (int page = 1; page <= pages; page++)
                {
                    if (page == 2)
                    {
                        // SetPageSize applies to the next page, so it must come before NewPage for
                        // page two to be landscape.
                        document.SetPageSize(PageSize.Letter.Rotate());
                        document.NewPage();
                    }
                    document.Add(new Paragraph(name + " page " + page));
                }
                // Close writes the PDF's closing structures, so it must run before the entry
                // stream is disposed.
                document.Close();
            }
        }
    }
}
