/*
 * Runs as a Windows service that turns zip downloads in the source folder into bookmarked PDFs.
 * OnStart sets up a folder watcher, queues the zips already present and starts a one-second timer.
 * Watcher events and timer ticks share the queue and the processed list under the queue lock. Each
 * tick dequeues one zip for Process, which unpacks it, moves the zip to Completed ZIPs, reads case
 * fields with GetTable and checks a coupon through the API. It then builds the PDF with CreatePdf
 * and moves it beside the zip under a dated name. On failure, a text report is written at that
 * name instead.
 */
using HtmlAgilityPack;
using iTextSharp.text;
using iTextSharp.text.pdf;
using ZenvoRio;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using ZenvoRio.Properties;

namespace VelveFen
{
    public partial class VelveFener : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// Watches only the top level of the source folder for *.zip files. Created, changed and
        /// renamed events all go to one handler.
        /// </summary>
        private System.IO.FileSystemWatcher fswDownloadedZips;
        /// <summary>
        /// Full paths already queued or being processed; read and changed only under the queue
        /// lock.
        /// </summary>
        private List<string> processed = new List<string>();
        private System.Timers.Timer timer;
        /// <summary>
        /// Zip paths waiting for a timer tick, shared by the timer callback and watcher events and
        /// touched only inside lock(queue).
        /// </summary>
        private Queue<string> queue = new Queue<string>();
        /// <summary>
        /// Every extraction folder Process has created; OnStop deletes those still on disk.
        /// </summary>
        private List<string> temp_folders = new List<string>();
        private string source;
        private string date_format;
        /// <summary>
        /// Text substitutions that ExhibitRow applies to every table cell.
        /// </summary>
        private Dictionary<string, string> replacements = new Dictionary<string, string>();

        public VelveFener()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs the start-up path directly with no arguments, so the service logic can run without
        /// the service host.
        /// </summary>
        public void Debug()
        {
            this.OnStart(null);
        }

        /// <summary>
        /// Deletes the extraction folders that are left. Folders already removed after a successful
        /// conversion are skipped by the Exists check.
        /// </summary>
        protected override void OnStop()
        {
            foreach (string folder in temp_folders)
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }

        protected override void OnStart(string[] args)
        {
            source = Program.Source;
            // Output PDFs are named with today's date in this form, followed by the file type and
            // the claimant.
            date_format = "yyyy-MM-dd";

            // With this many notify filters, one download can raise several Changed events. The
            // processed check in the handler collapses them into one queue entry.
            this.fswDownloadedZips = new System.IO.FileSystemWatcher()
            {
                NotifyFilter = 
                    (System.IO.NotifyFilters.FileName | System.IO.NotifyFilters.DirectoryName |
                     System.IO.NotifyFilters.Size | System.IO.NotifyFilters.LastWrite |
                     System.IO.NotifyFilters.LastAccess | System.IO.NotifyFilters.CreationTime),
                Filter = "*.zip",
            };


            // RenamedEventArgs derives from FileSystemEventArgs, so one handler serves all three
            // events.
            this.fswDownloadedZips.Created += new System.IO.FileSystemEventHandler(this.FswDownloadedZips_Created);
            this.fswDownloadedZips.Changed += new System.IO.FileSystemEventHandler(this.FswDownloadedZips_Created);
            this.fswDownloadedZips.Renamed += new RenamedEventHandler(this.FswDownloadedZips_Created);
            this.fswDownloadedZips.IncludeSubdirectories = false;
            // Path is set before EnableRaisingEvents, because the watcher needs a folder before it
            // can start.
            this.fswDownloadedZips.Path = source;

            this.fswDownloadedZips.EnableRaisingEvents = true;



            // Zips already present at start raise no watcher event, so they are queued here once,
            // skipping any path already queued, and marked as processed like a watched zip.
            string[] previous_zips = Directory.GetFiles(source, "*.zip");

            lock (queue)
            foreach (string z in previous_zips)
            {
                processed.Add(z);
                if (!queue.Contains(z))
                {
                    queue.Enqueue(z);
                }
            }

            // Each tick takes at most one zip. Because Process first sleeps ten seconds, several
            // ticks can run at once, each on its own zip.
            timer = new System.Timers.Timer();
            timer.Enabled = true;
            timer.Interval = 1000;
            timer.Elapsed += RunExisting;
            timer.Start();
        }

        /// <summary>
        /// Timer callback. If processing throws, the zip goes back on the queue and is retried on a
        /// later tick. Ticks overlap, so the queue is only touched under its lock.
        /// </summary>
        private void RunExisting(object sender, object args)
        {
            // zip stays "" when the queue is empty, so a tick with nothing queued does nothing.
            string zip = "";
            try
            {
                lock (queue)
                    if (queue.Count > 0)
                        zip = queue.Dequeue();
                if (zip != "")
                {
                    // Process catches its own conversion errors; only the rethrow from its outer
                    // handler reaches the catch below.
                    Process(zip);
                }

            }
            catch (Exception)
            {
                lock (queue)
                    queue.Enqueue(zip);
            }
        }

        /// <summary>
        /// Handles created, changed and renamed events. A path is queued only the first time it is
        /// seen; a later event for the same path is ignored until Process has moved that zip away,
        /// so a new download with the same name is queued again.
        /// </summary>
        private void FswDownloadedZips_Created(object sender, System.IO.FileSystemEventArgs e)
        {
            // Every watcher event is logged, including the repeated ones the check below ignores.
            Program.Log("Event: " + e.ChangeType.ToString(), e.Name);
            // The file may already have been moved to Completed ZIPs or deleted, so only
            // existing files are marked and queued.
            lock (queue)
            if (!processed.Contains(e.FullPath) && File.Exists(e.FullPath))
            {
                processed.Add(e.FullPath);
                if (!queue.Contains(e.FullPath))
                {
                    queue.Enqueue(e.FullPath);
                }
            }
        }

        /// <summary>
        /// Unpacks, archives and converts one zip. The zip leaves the watched folder before
        /// conversion and only then leaves processed, so later events for the old file find nothing
        /// to queue. The inner try turns conversion failures into reports and logs; the outer one
        /// handles unzip and move failures.
        /// </summary>
        private void Process(string zip)
        {
            try
            {
                Program.Log("Unzipping", zip);
                // Waits ten seconds so the download can finish writing. If the file is still
                // locked, extraction throws and the outer catch requeues it.
                Thread.Sleep(10000);
                // Temp path plus the zip's base name, e.g. a.zip becomes <temp>\a. An old folder
                // of that name is deleted first, since ExtractToDirectory fails on files that
                // already exist.
                string folder = Path.GetTempPath() + Path.GetFileNameWithoutExtension(zip);
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
                ZipFile.ExtractToDirectory(zip, folder);
                // Recorded so OnStop can remove the folder if cleanup below does not.
                temp_folders.Add(folder);

                // Inserts \Completed ZIPs after the folder, e.g. D:\in\a.zip becomes
                // D:\in\Completed ZIPs\a.zip, and NewFilename adds " (1)", " (2)" if taken. That
                // subfolder must already exist for the move to succeed.
                string completed_zip = NewFilename(zip.Replace(Path.GetDirectoryName(zip), Path.GetDirectoryName(zip) + "\\Completed ZIPs"));
                File.Move(zip, completed_zip);
                lock (queue)
                    processed.Remove(zip);

                // Fallback report path, used if a failure comes before the dated name is built:
                // the zip path with .pdf in place of .zip.
                string destination = zip.Replace(".zip", ".pdf");
                string output = "";
                Dictionary<string, string> table_items;
                string pdf_id = "";
                Coupon coupon = Coupon.No_Coupon;

                try
                {
                    Program.Log("Identifying PDF", zip);

                    table_items = GetTable(folder);
                    // Gives e.g. "<date> Exhibits <claimant>.pdf". File Type is an enum name with
                    // underscores turned into spaces, so Case_Documents becomes "Case Documents".
                    // FileNamePart strips characters not allowed in file names.
                    destination = Path.GetDirectoryName(zip) + "\\"
                        + DateTime.Today.ToString(date_format) + " "
                        + FileNamePart(table_items["File Type"].Replace("_", " ")) + " "
                        + FileNamePart(table_items["Claimant"].Replace("  ", " ")) + ".pdf";
                    destination = NewFilename(destination);

                    Program.Log("Creating PDF ID", zip);
                    // The coupon key for this case comes from the Claimant SSN field via
                    // CreatePdfID.
                    pdf_id = CreatePdfID(table_items["Claimant SSN"]);

                    Program.Log("Identifying Coupon", zip);
                    coupon = IdentifyCoupon(pdf_id);
                    if (coupon == Coupon.No_Coupon)
                    {
                        // The archived zip moves on to No Coupon ZIPs and the message is written
                        // at the PDF's path. The exception thrown next is caught below and only
                        // logged.
                        File.Move(completed_zip, completed_zip.Replace("Completed ZIPs", "No Coupon ZIPs"));
                        CreateReportTXT(destination, "Unable to convert due to no coupon available. Please visit https://coupons.example/ to purchase more coupons");
                        throw new NoCouponException(folder);
                    }

                    Program.Log("Creating PDF", zip);
                    output = CreatePdf(table_items, folder);

                    Program.Log("Logging Coupon", zip);
                    // Only a New_Download coupon is consumed. If consuming fails, the key is added
                    // to the NeedsConsuming setting, one per line.
                    if (coupon == Coupon.New_Download)
                        if (!LogCoupon(pdf_id))
                        {
                            Settings.Default.NeedsConsuming += pdf_id + "\r\n";
                        }

                    Program.Log("Saving PDF", zip);
                    // destination was made unique by NewFilename when it was built.
                    File.Move(output, destination);

                    Program.Log("Cleaning Up", zip);

                    // A failed delete is only logged; the folder stays listed in temp_folders for
                    // OnStop.
                    if (Directory.Exists(folder))
                    {
                        try
                        {
                            Directory.Delete(folder, true);
                        }
                        catch (Exception ex)
                        {
                            Program.Log("Unable to delete temp files: " + ex.Message, zip);
                        }
                    }
                }
                catch (NoCouponException)
                {
                    Program.Log("No coupon available", zip);
                }
                catch (FileAlreadyExistsException)
                {
                    Program.Log("File Already Exists", zip);
                }
                catch (MultimediaException)
                {
                    // destination is the dated name if GetTable succeeded, otherwise the .pdf
                    // fallback.
                    CreateReportTXT(destination, "Multimedia Unable to Convert");
                    Program.Log("Multimedia", zip);
                }
                catch (Exception ex)
                {
                    // Any other conversion error writes its message and stack trace to the report.
                    // It is not rethrown, so that zip is not retried.
                    CreateReportTXT(destination, "Unhandled error level 1: " + ex.Message + "\r\n\r\n" + ex.StackTrace);
                    Program.Log(ex.Message, zip);
                    Program.Log(ex.StackTrace, zip);
                }
            }
            catch (Exception ex)
            {
                Program.Log(ex.Message, zip);
                Program.Log(ex.StackTrace, zip);
                // A zip that could not be unpacked or moved (still locked or incomplete) and is
                // still in the watched folder goes back on the queue through RunExisting.
                if (File.Exists(zip))
                    throw;
            }
        }

        /// <summary>
        /// Replaces the digits 0 to 9 in order, then hyphens, each with a fixed string. Later
        /// passes also act on digits inserted by earlier ones, so the order of these lines decides
        /// the result.
        /// </summary>
        private string CreatePdfID(string ssn)
        {
            ssn = ssn.Replace("0", "yd565h");
            ssn = ssn.Replace("1", "sd55ft");
            ssn = ssn.Replace("2", "ju67uj");
            ssn = ssn.Replace("3", "kk7utj");
            ssn = ssn.Replace("4", "rf544e");
            ssn = ssn.Replace("5", "w45rew");
            ssn = ssn.Replace("6", "jgfdyj");
            ssn = ssn.Replace("7", "l44yk5");
            ssn = ssn.Replace("8", "po444i");
            ssn = ssn.Replace("9", "er5t54");
            ssn = ssn.Replace("-", "34556h");
            return ssn;
        }

        /// <summary>
        /// Removes every character not allowed in a file name, e.g. "Smith/Jones" becomes
        /// "SmithJones".
        /// </summary>
        private static string FileNamePart(string text)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                text = text.Replace(c.ToString(), "");
            return text;
        }

        /// <summary>
        /// Returns original if no file has that name. Otherwise it inserts " (n)" before the
        /// extension, counting n from 1: a.pdf, then a (1).pdf, then a (2).pdf. Each try starts
        /// again from original, so the suffixes do not pile up.
        /// </summary>
        private string NewFilename(string original)
        {
            string new_dest = original;
            int iteration = 1;
            while (File.Exists(new_dest))
            {
                new_dest = original.Replace(Path.GetExtension(original), " (" + iteration + ")" + Path.GetExtension(original));
                iteration++;
            }
            return new_dest;
        }

        /// <summary>
        /// Pairs the i-th label span with the i-th value span from index.html. Each is trimmed of
        /// &amp;nbsp;, spaces and colons, so "Claimant:&amp;nbsp;" becomes "Claimant". A repeated
        /// label makes Add throw.
        /// </summary>
        private Dictionary<string, string> GetTable(string folder)
        {
            string index_file = folder + @"\index.html";
            Dictionary<string, string> table_items = new Dictionary<string, string>();

            HtmlDocument doc = new HtmlDocument();
            doc.Load(index_file);
            var labels = doc.DocumentNode.SelectNodes("//span[@class=\"app-sum-item-label\"]");
            var values = doc.DocumentNode.SelectNodes("//span[@class=\"app-sum-item-value\"]");
            for (int i = 0; i < labels.Count; i++)
            {

                table_items.Add(labels[i].InnerText.Replace("&nbsp;", "").Trim().Trim(':'), values[i].InnerText.Replace("&nbsp;", "").Trim().Trim(':'));   

            }
            // The type checks run in order and later matches win, so a title holding both "Case
            // Documents" and "Exhibit" gives Exhibits.
            FileType ft = FileType.Unset;
            if (doc.DocumentNode.SelectNodes("//span[@class=\"twoHundredPercent\"]")[0].InnerText.Contains("Case Documents"))
                ft = FileType.Case_Documents;
            if (doc.DocumentNode.SelectNodes("//span[@class=\"twoHundredPercent\"]")[0].InnerText.Contains("Exhibit"))
                ft = FileType.Exhibits;
            if (doc.DocumentNode.SelectNodes("//span[@class=\"twoHundredPercent\"]")[0].InnerText.Contains("Multimedia Files"))
                ft = FileType.Multimedia;

            // An unknown title throws with the title text, which Process writes to the report as
            // an unhandled error.
            if (ft == FileType.Unset)
                throw new NotImplementedException(doc.DocumentNode.SelectNodes("//span[@class=\"twoHundredPercent\"]")[0].InnerText);
            // Stored under the key "File Type". Every entry here also appears on the PDF's face
            // sheet.
            table_items.Add("File Type", ft.ToString());

            return table_items;
        }

        /// <summary>
        /// Any response code other than 1 throws and ends in Process's general error report.
        /// Otherwise the result text is parsed as an int and cast to Coupon.
        /// </summary>
        private Coupon IdentifyCoupon(string pdf_id)
        {
            API.Result result = API.CALL("coupon.identify", new KeyValuePair<string, string>[] { new KeyValuePair<string, string>("key", pdf_id) });
            if (result.code != 1)
                throw new IndexOutOfRangeException();
            return (Coupon)int.Parse(result.result);
        }


        /// <summary>
        /// Builds index.pdf in the extraction folder. It holds a face sheet of the case fields and
        /// one linked table per section. After those come the pages of each referenced document,
        /// each on a slightly larger page with a header, a footer, bookmarks and a page label.
        /// Output goes to temp.pdf and is renamed at the end.
        /// </summary>
        private string CreatePdf(Dictionary<string, string> table_items, string folder)
        {
            string pdf_file = folder + @"\index.pdf";
            string temp_pdf_file = folder + @"\temp.pdf";
            string index_file = folder + @"\index.html";
            string complete = folder + @"\complete.txt";
            // Both files together mean an earlier run in this folder already finished.
            if (File.Exists(pdf_file) && File.Exists(complete))
                throw new FileAlreadyExistsException(pdf_file);

            // Rows fill these buckets in insertion order. The first letters of the keys also name
            // the section anchors, groupA, groupB and so on.
            Dictionary<string, List<ExhibitRow>> sorted_rows = new Dictionary<string, List<ExhibitRow>>();
            sorted_rows.Add("A. Payment Documents/Decisions", new List<ExhibitRow>());
            sorted_rows.Add("B. Jurisdictional Documents/Notices", new List<ExhibitRow>());
            sorted_rows.Add("D. Non-Disability Development", new List<ExhibitRow>());
            sorted_rows.Add("E. Disability Related Development", new List<ExhibitRow>());
            sorted_rows.Add("F. Medical Records", new List<ExhibitRow>());

            HtmlDocument doc = new HtmlDocument();
            if (!File.Exists(index_file))
                throw new System.IO.FileNotFoundException();
            doc.Load(index_file);


            FileType ft = FileType.Unset;
            // Same classification as GetTable, repeated on the same file.
            if (doc.DocumentNode.SelectNodes("//span[@class=\"twoHundredPercent\"]")[0].InnerText.Contains("Case Documents"))
                ft = FileType.Case_Documents;
            if (doc.DocumentNode.SelectNodes("//span[@class=\"twoHundredPercent\"]")[0].InnerText.Contains("Exhibit"))
                ft = FileType.Exhibits;
            if (doc.DocumentNode.SelectNodes("//span[@class=\"twoHundredPercent\"]")[0].InnerText.Contains("Multimedia Files"))
                ft = FileType.Multimedia;

            if (ft == FileType.Unset)
                throw new NotImplementedException(doc.DocumentNode.SelectNodes("//span[@class=\"twoHundredPercent\"]")[0].InnerText);
            

            // Multimedia downloads stop here, and Process writes the matching report.
            if (ft == FileType.Multimedia)
            {
                throw new MultimediaException("");
            }

            int section = 0;
            // Looks for the exhibit table div first, then caseA, then caseE.
            HtmlNodeCollection table_divs = doc.DocumentNode.SelectNodes(".//div[@id=\"exhibitA\"]");
            if (table_divs == null)
            {
                table_divs = doc.DocumentNode.SelectNodes(".//div[@id=\"caseA\"]"); 
            }
            if (table_divs == null)
            {
                table_divs = doc.DocumentNode.SelectNodes(".//div[@id=\"caseE\"]");
            }

            if (table_divs == null)
                throw new ApplicationException("exhibitA or caseA or caseE not found");

            // The "//tr" path starts at the document root, so this takes every row in the
            // document, not just the rows in the found div.
            HtmlNodeCollection table_rows = table_divs[0].SelectNodes("//tr");

            foreach (HtmlNode tr in table_rows)
            {
                ExhibitRow item = new ExhibitRow(tr, ref replacements);

                // E.g. rows H, a, b, H, c: the first H goes into A, which is still empty. a and b
                // join A; the second H finds A non-empty and moves on to B, and c joins B.
                if (item.ID == "Header" && sorted_rows[sorted_rows.Keys.ToArray()[section]].Count > 0)
                    section++;

                sorted_rows[sorted_rows.Keys.ToArray()[section]].Add(item);

            }


            // A letter-size page with zero margins, written to temp.pdf.
            FileStream fs = new FileStream(temp_pdf_file, FileMode.Create, FileAccess.Write, FileShare.None);
            Document document = new Document(new Rectangle(PageSize.LETTER), 0f, 0f, 0f, 0f);
            PdfWriter writer = PdfWriter.GetInstance(document, fs);

            document.Open();


            // Named anchor on the first page; every "back to table of contents" link and the
            // outline entry jump here.
            Anchor toc = new Anchor("\n");
            toc.Name = "toc";
            document.Add(toc);
            // Two equal columns with one cell per case field, filled left to right. Each cell
            // shows the key in blue 12 pt, then the value in black 11 pt.
            PdfPTable toc_table = new PdfPTable(new[] { .5F, .5F });
            toc_table.DefaultCell.Border = Rectangle.NO_BORDER;

            // we add some cells
            foreach (var kvp in table_items)
            {
                Chunk face_sheet_title = new Chunk(kvp.Key, FontFactory.GetFont("Arial", 12, iTextSharp.text.BaseColor.BLUE));
                Chunk face_sheet_value = new Chunk(kvp.Value, FontFactory.GetFont("Arial", 11, iTextSharp.text.BaseColor.BLACK));
                Paragraph face_sheet_row = new Paragraph();
                face_sheet_row.Add(face_sheet_title);
                face_sheet_row.Add(face_sheet_value);
                toc_table.AddCell(face_sheet_row);
            }

            toc_table.WidthPercentage = 98;
            toc_table.SpacingAfter = 20;
            document.Add(toc_table);

            foreach (string grouping in sorted_rows.Keys)
            {
                if (sorted_rows[grouping].Count == 0)
                    continue;

                // The column count comes from the header row's cell count. Known counts get fixed
                // widths, and zero-width entries hide that column. SetWidths needs exactly one
                // width per column; other counts keep equal widths.
                PdfPTable table = new PdfPTable(sorted_rows[grouping][0].cells.Count);
                if (table.NumberOfColumns == 6 && ft == FileType.Case_Documents)
                    table.SetWidths(new float[] { 0.65f, 0.00f, 0.15f, 0.05f, 0.1f, 0.05f });

                if (table.NumberOfColumns == 7 && ft == FileType.Case_Documents)
                    table.SetWidths(new float[] { 0.45f, 0.33f, 0.12f, 0.1f, 0.05f, 0.1f, 0.05f });

                if (table.NumberOfColumns == 7 && ft != FileType.Case_Documents)
                    table.SetWidths(new float[] { 0.05f, 0.7f, 0.0f, 0.2f, 0.15f, 0.1f, 0.05f });

                if (table.NumberOfColumns == 8 && ft != FileType.Case_Documents)
                    table.SetWidths(new float[] { 0.05f, 0.45f, 0.3f, 0.17f, 0.12f, 0.15f, 0.1f, 0.05f });
                table.DefaultCell.Border = Rectangle.NO_BORDER;
                table.WidthPercentage = 99;
                PdfPCell heading_title = new PdfPCell();
                heading_title.Colspan = table.NumberOfColumns;
                heading_title.HorizontalAlignment = Element.ALIGN_LEFT;
                heading_title.Border = Rectangle.NO_BORDER;
                // The section bookmark targets this anchor.
                Anchor doc_heading_link = new Anchor(0, "\n");
                doc_heading_link.Name = "group" + grouping[0].ToString();
                document.Add(doc_heading_link);
                heading_title.AddElement(Format(grouping, BaseColor.BLUE, 12));
                table.AddCell(heading_title);


                // The header is removed so the page-merging loop below sees only data rows.
                ExhibitRow header = sorted_rows[grouping][0];
                sorted_rows[grouping].Remove(header);

                // Shortens header labels, e.g. "EF Exhibit" becomes "Ex".
                foreach (string cell in header.cells)
                    table.AddCell(Format(cell.Replace("EF ", "").Replace("Exhibit", "Ex").Replace("Decision/Disposition Date", "Document Date"), BaseColor.BLACK, 10, Font.BOLD));


                foreach (ExhibitRow row in sorted_rows[grouping])
                {
                    foreach (string cell in row.cells)
                    {
                        Anchor link = new Anchor(Format(cell, BaseColor.BLACK, 8));
                        // Every cell links to "<ID>1", the anchor placed on that row's first
                        // merged page.
                        link.Reference = "#" + row.ID + "1";
                        PdfPCell contents = new PdfPCell(link);
                        contents.Colspan = 1;
                        contents.Border = Rectangle.NO_BORDER;
                        table.AddCell(contents);
                    }
                }

                document.Add(table);
            }


            // The outline gets a table-of-contents entry and then one entry per section. Under a
            // section, each document has an entry with one child per page.
            PdfOutline root = writer.RootOutline;
            PdfOutline toc_link = new PdfOutline(root, PdfAction.GotoLocalPage("toc", false), "Table of Contents");
            string merge_error = "";
            Dictionary<int, string> page_numbers = new Dictionary<int, string>();
            foreach (string header in sorted_rows.Keys)
            {
                PdfOutline outline = new PdfOutline(root, PdfAction.GotoLocalPage("group" + header[0].ToString(), false), header);


                foreach (ExhibitRow r in sorted_rows[header])
                {
                    // The page header reads "<ID> Page <n> of <total>" plus the middle cells. The
                    // last cell gives the page total.
                    Chunk c1 = FormatChunk(r.ID + " Page ", BaseColor.RED, 10);
                    Chunk c3 = FormatChunk(" of " + r.cells[r.cells.Count - 1], BaseColor.RED, 10);
                    string content = "";
                    for (int cell = 1; cell < r.cells.Count - 1; cell++)
                        content += " " + r.cells[cell];
                    Chunk c2 = FormatChunk(content, BaseColor.BLUE, 10);

                    try
                    {
                        // A link like "./docs/x.pdf" loses its leading dots and becomes folder
                        // plus "\docs\x.pdf". A resolved path outside the folder throws, and the
                        // catch below records it.
                        string append_href = Path.GetFullPath(folder + r.link.TrimStart('.').Replace('/', '\\'));
                        string folder_root = Path.GetFullPath(folder + "\\");
                        if (!append_href.StartsWith(folder_root, StringComparison.OrdinalIgnoreCase))
                            throw new UnauthorizedAccessException("Document link points outside the case folder");
                        PdfReader reader = new PdfReader(append_href);

                        PdfContentByte cb = writer.DirectContent;
                        PdfOutline index_link = null;
                        for (int iter = 1; iter < reader.NumberOfPages + 1; iter++)
                        {

                            float docwidth = reader.GetPageSizeWithRotation(iter).Width;
                            float docheight = reader.GetPageSizeWithRotation(iter).Height;

                            // Each output page is 20 points wider and taller than the source page,
                            // with 10-point margins. NewPage applies the new size.
                            document.SetPageSize(new Rectangle(docwidth + 20, docheight + 20));
                            document.SetMargins(10, 10, 10, 10);
                            document.NewPage();

                            PdfImportedPage page = writer.GetImportedPage(reader, iter);
                            Rectangle rect = reader.GetPageSizeWithRotation(iter);
                            float width = rect.Width;
                            float height = rect.Height;
                            // E.g. a 600 by 800 source gives ratios 620/600 = 1.033 and 820/800 =
                            // 1.025; the smaller one, 1.025, keeps the page whole.
                            float scaleFactor = Math.Min(document.PageSize.Width / width,
                                document.PageSize.Height / height);
                            var actualWidth = width * scaleFactor;
                            var actualHeight = height * scaleFactor;


                            var rotation = rect.Rotation;

                            var matrix = new iTextSharp.awt.geom.AffineTransform(scaleFactor, 0f, 0f, scaleFactor, 0f, 0f);

                            // Each rotation matrix turns the page and shifts it back into view
                            // using the scaled size. Other rotation values are drawn unrotated.
                            switch (rotation)
                            {
                                case 0:
                                    cb.AddTemplate(page, matrix);
                                    break;
                                case 90:
                                    var rotate90 = new iTextSharp.awt.geom.AffineTransform(0f, -1f, 1f, 0f, 0f, actualHeight);
                                    rotate90.Concatenate(matrix);
                                    cb.AddTemplate(page, rotate90);
                                    break;
                                case 180:
                                    var rotate180 = new iTextSharp.awt.geom.AffineTransform(-1f, 0f, 0f, -1f, actualWidth, actualHeight);
                                    rotate180.Concatenate(matrix);
                                    cb.AddTemplate(page, rotate180);
                                    break;
                                case 270:
                                    var rotate270 = new iTextSharp.awt.geom.AffineTransform(0f, 1f, -1f, 0f, actualWidth, 0f);
                                    rotate270.Concatenate(matrix);
                                    cb.AddTemplate(page, rotate270);
                                    break;
                                default:
                                    cb.AddTemplate(page, scaleFactor, 0, 0, scaleFactor, 0, 0);
                                    break;
                            }




                            // Named "<ID><page>"; links and bookmarks jump here.
                            Anchor current_doc = new Anchor(".");
                            current_doc.Name = r.ID + iter.ToString();
                            document.Add(current_doc);
                            Chunk c4 = FormatChunk(iter.ToString(), BaseColor.RED, 10);

                            Paragraph p2 = new Paragraph();
                            p2.Add(c1);
                            p2.Add(c4);
                            p2.Add(c3);
                            p2.Add(c2);
                            // AddText draws at fixed coordinates on the current page, outside the
                            // document flow.
                            AddText(p2, 2, height + 23, writer);

                            Chunk c1a = FormatChunk("back to table of contents", BaseColor.BLUE, 10);
                            Chunk c1b = FormatChunk("     ", BaseColor.BLUE, 10);
                            Chunk c3a = FormatChunk("back to top of exhibit/document", BaseColor.BLUE, 10);
                            Chunk c2a = FormatChunk("     Doc/Exhibit: " + r.ID + " (Page " + iter.ToString() + " of " + r.cells[r.cells.Count - 1] + ")", BaseColor.RED, 10);
                            // Maps the writer's page number to a label such as "3 of 12", used for
                            // the page labels at the end.
                            page_numbers.Add(writer.CurrentPageNumber, iter.ToString() + " of " + r.cells[r.cells.Count - 1]);

                            Paragraph p2a = new Paragraph();

                            Anchor link = new Anchor(c1a);
                            link.Reference = "#toc";
                            p2a.Add(link);
                            p2a.Add(c1b);

                            Anchor link2 = new Anchor(c3a);
                            link2.Reference = "#" + r.ID + "1";
                            p2a.Add(link2);
                            p2a.Add(c2a);

                            AddText(p2a, 2, 15, writer);

                            // A document's first page creates its bookmark, e.g. "<ID> <second
                            // cell> (3 pages)", with "page" singular when the total is "1". Each
                            // page then adds a child under it.
                            if (index_link == null)
                                index_link = new PdfOutline(outline, PdfAction.GotoLocalPage(r.ID + iter.ToString(), false), r.ID + " " + r.cells[1] + " (" + r.cells[r.cells.Count - 1] + " page" + (r.cells[r.cells.Count - 1] == "1" ? "" : "s") + ")", false);
                            PdfOutline index_link2 = new PdfOutline(index_link, PdfAction.GotoLocalPage(r.ID + iter.ToString(), false), r.ID + " " + r.cells[1] + " (Page " + iter + " of " + r.cells[r.cells.Count - 1] + ")", false);
                        }


                    }
                    catch (Exception e)
                    {
                        // A failed document adds one line here, and merging goes on with the next
                        // row.
                        merge_error += "Unable to add: " + r.ID + " " + r.cells[0] + " because " + e.Message + " \r\n";
                    }
                }
            }
            // Opens the PDF with the bookmark panel shown.
            writer.ViewerPreferences = PdfWriter.PageModeUseOutlines;

            // Each merged page is labelled "n of total" with no numbering style.
            PdfPageLabels pagelabels = new PdfPageLabels();
            foreach (KeyValuePair<int,string> entry in page_numbers)
                pagelabels.AddPageLabel(entry.Key, PdfPageLabels.EMPTY, entry.Value);

            writer.PageLabels = pagelabels;
            // complete.txt is written first. Once index.pdf also exists, a rerun in this folder
            // throws FileAlreadyExistsException.
            File.WriteAllText(complete, "Completed");
            document.Close();
            fs.Close();

            // index.pdf appears only after the document is closed and complete.
            File.Move(temp_pdf_file, pdf_file);
            return pdf_file;
        }

        /// <summary>
        /// Returns true only when the API answers with code 1.
        /// </summary>
        private bool LogCoupon(string pdf_id)
        {
            API.Result result = API.CALL("coupon.consume", new KeyValuePair<string, string>[] { new KeyValuePair<string, string>("key", pdf_id) });
            if (result.code == 1)
                return true;
            else
                return false;
        }


        /// <summary>
        /// One-column borderless table as wide as a letter page. Its rows are written with the
        /// top-left corner at (x, y), straight onto the page content.
        /// </summary>
        private void AddText(Paragraph p, float x, float y, PdfWriter writer)
        {
            PdfPTable table = new PdfPTable(1);
            PdfPCell block = new PdfPCell(p);
            block.Border = Rectangle.NO_BORDER;
            table.TotalWidth = PageSize.LETTER.Width;
            table.AddCell(block);
            table.WriteSelectedRows(0, -1, x, y, writer.DirectContent);
        }

        /// <summary>
        /// Wraps a single formatted chunk in a paragraph for table cells.
        /// </summary>
        private Paragraph Format(string text, BaseColor color, int size = 12, int style = Font.NORMAL, string font = "Arial")
        {
            Paragraph p = new Paragraph();
            p.Add(FormatChunk(text, color, size, style, font));
            return p;
        }

        private Chunk FormatChunk(string text, BaseColor color, int size = 12, int style = Font.NORMAL, string font = "Arial")
        {
            return new Chunk(text, FontFactory.GetFont(font, size, style, color));
        }

        /// <summary>
        /// Appends plain text at the given path. Reports may carry a .pdf name, and repeated
        /// failures for one path pile up in one file.
        /// </summary>
        private void CreateReportTXT(string destination, string message)
        {
            System.IO.File.AppendAllText(destination, message);
        }

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // VelveFener
            // 
            this.ServiceName = "RENBEMEX File Converter";
        }

        #endregion
    }
}
