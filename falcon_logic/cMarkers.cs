/*
 * Loads sixteen marker strings from XML and writes them back. The constructor reads children m1 to
 * m16 of a <markers> element into the matching Marker fields, trimming each value. SaveToXML
 * always writes all sixteen in order, so a load followed by a save emits every marker, even if the
 * input had only some. Locked is only stored here.
 */
using System;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;

using rendara;

namespace rendara
{
    public class cMarkers
    {
        #region variables
        private bool _locked = false;
        #endregion

        #region fields
        /// <summary>
        /// Every marker starts as an empty string. That is the value an absent element or empty
        /// input leaves in place, and SaveToXML writes it as an empty element.
        /// </summary>
        public String Marker1 = string.Empty;
        public String Marker2 = string.Empty;
        public String Marker3 = string.Empty;
        public String Marker4 = string.Empty;
        public String Marker5 = string.Empty;
        public String Marker6 = string.Empty;
        public String Marker7 = string.Empty;
        public String Marker8 = string.Empty;
        public String Marker9 = string.Empty;
        public String Marker10 = string.Empty;
        public String Marker11 = string.Empty;
        public String Marker12 = string.Empty;
        public String Marker13 = string.Empty;
        public String Marker14 = string.Empty;
        public String Marker15 = string.Empty;
        public String Marker16 = string.Empty;
        #endregion

        public cMarkers(string pXML)
        {
            // Empty input returns before parsing and leaves all sixteen markers empty.
            if (pXML == string.Empty) return;
            string tNode = string.Empty;
            try
            {
                XmlDocument tMarkers = new XmlDocument();
                // With no resolver, the parser does not fetch external DTDs or entities that the
                // input refers to.
                tMarkers.XmlResolver = null;
                tMarkers.LoadXml(pXML);
                // Walks the document's top-level nodes from the first one, so an XML declaration
                // or comment before <markers> is stepped over. Only elements named markers are
                // read.
                XmlNode tNode1 = tMarkers.FirstChild; // first child is <markers>
                while (tNode1 != (null))
                {
                    tNode = tNode1.Name + " " + tNode1.NodeType.ToString() + " " + tNode1.InnerXml;
                    if ((tNode1.NodeType == XmlNodeType.Element) && (tNode1.Name == "markers"))
                    {
                        // Children are matched by exact name. An element that appears twice
                        // overwrites the earlier value, and unknown names are logged to the
                        // console and ignored.
                        foreach (XmlNode tNode2 in tNode1.ChildNodes)
                        {
                            switch (tNode2.Name)
                            {
                                case "m1":
                                    // Trim drops leading and trailing whitespace, so such
                                    // whitespace in a saved marker is lost on reload.
                                    Marker1=tNode2.InnerText.Trim();
                                    break;
                                case "m2":
                                    Marker2=tNode2.InnerText.Trim();
                                    break;
                                case "m3":
                                    Marker3=tNode2.InnerText.Trim();
                                    break;
                                case "m4":
                                    Marker4=tNode2.InnerText.Trim();
                                    break;
                                case "m5":
                                    Marker5=tNode2.InnerText.Trim();
                                    break;
                                case "m6":
                                    Marker6=tNode2.InnerText.Trim();
                                    break;
                                case "m7":
                                    Marker7=tNode2.InnerText.Trim();
                                    break;
                                case "m8":
                                    Marker8=tNode2.InnerText.Trim();
                                    break;
                                case "m9":
                                    Marker9=tNode2.InnerText.Trim();
                                    break;
                                case "m10":
                                    Marker10=tNode2.InnerText.Trim();
                                    break;
                                case "m11":
                                    Marker11=tNode2.InnerText.Trim();
                                    break;
                                case "m12":
                                    Marker12=tNode2.InnerText.Trim();
                                    break;
                                case "m13":
                                    Marker13=tNode2.InnerText.Trim();
                                    break;
                                case "m14":
                                    Marker14=tNode2.InnerText.Trim();
                                    break;
                                case "m15":
                                    Marker15=tNode2.InnerText.Trim();
                                    break;
                                case "m16":
                                    Marker16=tNode2.InnerText.Trim();
                                    break;
                                default:
                                    Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " WARNING: Unknown element in markers xml: <" + tNode2.Name + ">");
                                    break;
                            }
                        }
                        tNode1 = tNode1.NextSibling;
                    }
                    else
                    {
                        tNode1 = tNode1.NextSibling;
                    }
                }
            }
            catch (Exception e)
            {
                // A parse failure ends loading. Markers read before it keep their values, and the
                // rest stay empty.
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " ERROR: in loading markers XML - at node " + tNode + "\r\n" + pXML + "\r\n" + e.ToString());
            }
        }

        #region accessors
        public bool Locked { get { return _locked; } set { _locked = value; } }
        #endregion

        /// <summary>
        /// Writes the elements in the fixed order m1 to m16, always all of them.
        /// </summary>
        public string SaveToXML()
        {
            // <markers><m1>value</m1></markers>
            StringBuilder tXML = new StringBuilder();
            tXML.Append("<markers>");
            // Escape turns markup characters into entities, so the constructor's InnerText reads
            // them back as the same text.
            tXML.Append(string.Format("<m1>{0}</m1>",SecurityElement.Escape(Marker1)));
            tXML.Append(string.Format("<m2>{0}</m2>",SecurityElement.Escape(Marker2)));
            tXML.Append(string.Format("<m3>{0}</m3>",SecurityElement.Escape(Marker3)));
            tXML.Append(string.Format("<m4>{0}</m4>",SecurityElement.Escape(Marker4)));
            tXML.Append(string.Format("<m5>{0}</m5>",SecurityElement.Escape(Marker5)));
            tXML.Append(string.Format("<m6>{0}</m6>",SecurityElement.Escape(Marker6)));
            tXML.Append(string.Format("<m7>{0}</m7>",SecurityElement.Escape(Marker7)));
            tXML.Append(string.Format("<m8>{0}</m8>",SecurityElement.Escape(Marker8)));
            tXML.Append(string.Format("<m9>{0}</m9>",SecurityElement.Escape(Marker9)));
            tXML.Append(string.Format("<m10>{0}</m10>",SecurityElement.Escape(Marker10)));
            tXML.Append(string.Format("<m11>{0}</m11>",SecurityElement.Escape(Marker11)));
            tXML.Append(string.Format("<m12>{0}</m12>",SecurityElement.Escape(Marker12)));
            tXML.Append(string.Format("<m13>{0}</m13>",SecurityElement.Escape(Marker13)));
            tXML.Append(string.Format("<m14>{0}</m14>",SecurityElement.Escape(Marker14)));
            tXML.Append(string.Format("<m15>{0}</m15>",SecurityElement.Escape(Marker15)));
            tXML.Append(string.Format("<m16>{0}</m16>",SecurityElement.Escape(Marker16)));
            tXML.Append("</markers>");
            return tXML.ToString();
        }
    }
}
