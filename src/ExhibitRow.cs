/*
 * Turns one HTML table row into an ID, a link target and a list of cleaned cell texts. Rows whose
 * first child is a th get the ID "Header" and no link. For other rows, the first cell's cleaned
 * text becomes the ID. In every cell, runs of two or more spaces collapse to one, then each
 * replacement pair is applied in turn.
 */
using HtmlAgilityPack;
using System;
using System.Collections.Generic;

namespace VelveFen
{
    public class ExhibitRow
    {
        public string ID { get; set; }
        public List<string> cells { get { return values; } }
        private List<string> values = new List<string>();
        private HtmlNode tr;
        public string link;


        public ExhibitRow(HtmlNode pTR, ref Dictionary<string, string> replacements)
        {
            tr = pTR;
            if (tr.FirstChild.Name == "th")
                ID = "Header";
            else
            {
                // Tries the anchor in the second child, then the first child. The last fallback
                // starts with "//", which searches the whole document, so it takes the document's
                // first anchor.
                try
                {
                    try
                    {
                        link = tr.ChildNodes[1].ChildNodes[0].Attributes["href"].Value;
                    }
                    catch (Exception)
                    {
                        link = tr.ChildNodes[0].ChildNodes[0].Attributes["href"].Value;
                    }
                } catch (Exception)
                {
                    link = tr.SelectNodes("//a")[0].Attributes["href"].Value;
                }
            }

            foreach (var child in tr.ChildNodes)
            {
                string output = System.Text.RegularExpressions.Regex.Replace(child.InnerText, @"  +", " ");
                foreach (KeyValuePair<string,string> replacement in replacements)
                {
                    output = output.Replace(replacement.Key, replacement.Value);
                }

                // For a data row, ID is still null at the first cell, so that cell's text becomes
                // the ID.
                if (ID == null)
                    ID = output;
                values.Add(output);
            }
        }
    }
}
