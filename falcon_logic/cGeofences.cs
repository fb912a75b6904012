/*
 * Models geofences as polygons or rotated ellipses, and loads and saves a list of them as XML.
 * cGeofences parses the XML into cGeofence objects, growing its array one fence at a time, and
 * SaveToXML writes the same element layout back. Each cGeofence computes a lat/lng bounding box
 * from its shape fields on the first read. Violation uses that box and an altitude band before
 * running the point-in-polygon or point-in-ellipse test. The result depends on Permission: Inside
 * fences flag positions outside them, Outside fences flag positions within them, and None never
 * flags anything.
 */
using System;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;

using rendara;

namespace rendara
{
    /// <summary>
    /// GeoType picks the shape: "poly" uses the Latitudes/Longitudes vertex arrays, and any other
    /// value uses the centre, the radii and Angle.
    /// </summary>
    public class cGeofence
    {
        #region variables
        public int Id = 0;
        public string Name;
        public string GeoType;
        public string Color;
        public cCommon.eGeofencePermission Permission;
        public double MinAltitude;
        public double MaxAltitude;
        public double CenterLat;
        public double CenterLng;
        public double RadiusX;
        public double RadiusY;
        public int Angle;
        /// <summary>
        /// Parallel arrays: vertex k is (Latitudes[k], Longitudes[k]). Both start empty and the
        /// loader grows them together.
        /// </summary>
        public double[] Latitudes = new double[] { };
        public double[] Longitudes = new double[] { };
        /// <summary>
        /// Sentinels meaning "not yet computed". Each starts at the extreme that its min or max
        /// search can only move away from, and each getter calls CalcBounds while its field still
        /// holds that value.
        /// </summary>
        private double _top = double.MinValue;
        private double _left = double.MaxValue;
        private double _bottom = double.MaxValue;
        private double _right = double.MinValue;
        public DateTime ViolationReported = DateTime.MinValue;
        public DateTime PositionTimeChecked = DateTime.MinValue;
        #endregion

        public double Top
        {
            // Bounds are computed once and then cached, so set the shape fields before the first
            // read. A later change to the vertices or the centre is not reflected.
            get { if (_top == double.MinValue) CalcBounds(); return _top; }
        }

        public double Bottom
        {
            get { if (_bottom == double.MaxValue) CalcBounds(); return _bottom; }
        }

        public double Left
        {
            get { if (_left == double.MaxValue) CalcBounds(); return _left; }
        }

        public double Right
        {
            get { if (_right == double.MinValue) CalcBounds(); return _right; }
        }

        /// <summary>
        /// For a polygon the box is the min and max of the vertex coordinates. For other types it
        /// is the centre plus or minus the radii, with RadiusY along latitude and RadiusX along
        /// longitude. Example: centre (51, -1) with RadiusX 0.2 and RadiusY 0.1 gives Top 51.1,
        /// Bottom 50.9, Left -1.2 and Right -0.8.
        /// </summary>
        private void CalcBounds()
        {
            if (GeoType == "poly") // polygonal fence
            {
                // first find bounds
                double tLatitude, tLongitude;
                // With no vertices the sentinels stay in place, so every bound read calls this
                // again and the box contains no ordinary position.
                foreach (double aLatitude in Latitudes)
                {
                    tLatitude = aLatitude;
                    if (tLatitude > _top) _top = tLatitude;
                    if (tLatitude < _bottom) _bottom = tLatitude;
                }
                foreach (double aLongitude in Longitudes)
                {
                    tLongitude = aLongitude;
                    if (tLongitude < _left) _left = tLongitude;
                    if (tLongitude > _right) _right = tLongitude;
                }
            }
            else                     // circular fence
            {
                _top = CenterLat + RadiusY;
                _bottom = CenterLat - RadiusY;
                _left = CenterLng - RadiusX;
                _right = CenterLng + RadiusX;
            }
        }

        /// <summary>
        /// Points outside the box, or inside it but outside the altitude band, skip the shape test
        /// and count as outside the fence.
        /// </summary>
        public bool Violation(double pLatitude, double pLongitude, double pAltitude)
        {
            if (Permission == cCommon.eGeofencePermission.None)
            {
                return false;
            }
            else // get on with it
            {
                // A MaxAltitude of 0 means there is no upper limit. MinAltitude always applies, so
                // with both at 0, any altitude at or above 0 passes.
                bool tAltInside = ((pAltitude >= MinAltitude) && (pAltitude <= (MaxAltitude != 0 ? MaxAltitude : double.MaxValue)));
                if ((pLatitude <= Top) && (pLatitude >= Bottom) && (pLongitude >= Left) && (pLongitude <= Right))
                {
                    // we are within the containing square of this geofence
                    // we can check altitude
                    if (tAltInside)
                    {
                        // and are within the altitude bounds - so need to carry out violation checks
                        if (GeoType == "poly") // polygonal fence
                        {
                            // first use algorithm to check violation
                            int i, j;
                            bool tInside = false;
                            // Even-odd ray test. j trails i by one vertex and starts at the last
                            // one, so the loop visits every edge, including the closing edge.
                            // tInside flips for each edge that straddles pLatitude and crosses it
                            // at a longitude below pLongitude; an odd count of flips means inside.
                            for (i = 0, j = Latitudes.Length - 1; i < Latitudes.Length; j = i++)
                            {
                                // The division runs only after the straddle check passes, so the
                                // two latitudes differ and the divisor is never zero. Example:
                                // vertices (0,0), (0,10), (10,10), (10,0) as (lat, lng) and point
                                // (5,5). Two edges straddle latitude 5, crossing it at longitudes
                                // 0 and 10. Only 0 is below 5, so one flip leaves tInside true.
                                if (((Latitudes[i] < pLatitude && Latitudes[j] >= pLatitude) ||
                                    (Latitudes[j] < pLatitude && Latitudes[i] >= pLatitude)) &&
                                    (Longitudes[i] + (pLatitude - Latitudes[i]) /
                                    (Latitudes[j] - Latitudes[i]) * (Longitudes[j] - Longitudes[i]) < pLongitude))
                                    tInside = !tInside;
                            }
                            // Being outside the polygon is a violation for Inside fences, and
                            // being inside it is a violation for Outside fences.
                            return (!tInside ? (Permission == cCommon.eGeofencePermission.Inside) : (Permission == cCommon.eGeofencePermission.Outside));
                        }
                        else                     // circular fence
                        {
                            #region elliptical geofence
                            // use algorithm to check violation
                            double aX = CenterLng;
                            double aY = CenterLat;
                            double bX = RadiusX;
                            double bY = RadiusY;

                            // Math.Cos and Math.Sin take radians, so the integer Angle is used as
                            // a radian value. The point's offset from the centre is rotated by
                            // Angle before it is scaled by the radii.
                            double cosAngle = Math.Cos(Angle);
                            double sinAngle = Math.Sin(Angle);

                            double xSquared = Math.Pow(cosAngle * (pLongitude - aX) + sinAngle * (pLatitude - aY), 2);
                            double ySquared = Math.Pow(sinAngle * (pLongitude - aX) - cosAngle * (pLatitude - aY), 2);

                            // test for whether inside ellipse
                            double tResult = xSquared / Math.Pow(bX, 2) + ySquared / Math.Pow(bY, 2);

                            return ((tResult <= 1) ? (Permission == cCommon.eGeofencePermission.Outside) : (Permission == cCommon.eGeofencePermission.Inside));
                            #endregion
                        }
                    }
                    else
                    {
                        // although we are inside the containing square, we are not within the altitude bounds
                        // so at this point we know that we are at a violation if we have a permission of inside
                        return (Permission == cCommon.eGeofencePermission.Inside);
                    }
                }
                else
                {
                    // we are not within the containing square of this geofence
                    // so at this point we know that we are at a violation if we have a permission of inside
                    return (Permission == cCommon.eGeofencePermission.Inside);
                }
            }
        }
    }

    /// <summary>
    /// Items exposes the backing array itself, so a caller that replaces it changes what Length and
    /// SaveToXML see.
    /// </summary>
    public class cGeofences
    {
        #region Class Members
        private cGeofence[] _geofences;
        private bool _locked = false;
        #endregion

        public cGeofences(string pXML)
        {
            _geofences = new cGeofence[] { };
            // An empty string gives an empty list without any parsing.
            if (pXML == string.Empty) return;
            // Describes the node being parsed, so the error log can show where loading stopped.
            string tNode=string.Empty;
            try
            {
                cGeofence tFence;
                XmlDocument tGeofences = new XmlDocument();
                // With no resolver, the parser does not fetch external DTDs or entities that the
                // input refers to.
                tGeofences.XmlResolver = null;
                tGeofences.LoadXml(pXML);
                XmlNode tNode1 = tGeofences.FirstChild.FirstChild; // first child is <geofence> second child is <fences>
                // The loop descends into <fences>, turns each <fence> element into a cGeofence and
                // steps over any other node.
                while (tNode1!=(null))
                {
                    tNode=tNode1.Name+" "+tNode1.NodeType.ToString()+" "+tNode1.InnerXml;
                    if ((tNode1.NodeType == XmlNodeType.Element) && (tNode1.Name=="fences"))
                    {
                        tNode1=tNode1.FirstChild;
                    }
                    else if ((tNode1.NodeType == XmlNodeType.Element) && (tNode1.Name=="fence"))
                    {
                        if(tNode1.Attributes.Count > 0)
                        {
                            tFence = new cGeofence();
                            // The first attribute is taken as the type, whatever its name.
                            // SaveToXML writes xsi:type as the fence's only attribute, so the type
                            // round-trips.
                            tFence.GeoType = tNode1.Attributes[0].Value;
                            // Child elements may come in any order. A repeated element overwrites
                            // the earlier value, except vertices, which append.
                            foreach(XmlNode tNode2 in tNode1.ChildNodes)
                            {
                                switch (tNode2.Name)
                                {
                                    case "id":
                                        tFence.Id = Convert.ToInt32(tNode2.InnerText);
                                        break;
                                    case "name":
                                        tFence.Name = tNode2.InnerText;
                                        break;
                                    case "color":
                                        tFence.Color = tNode2.InnerText;
                                        break;
                                    case "permission":
                                        // Any text other than "I" or "O", including the "N" that
                                        // SaveToXML writes, leaves the permission None.
                                        tFence.Permission = cCommon.eGeofencePermission.None;
                                        if (tNode2.InnerText == "I") tFence.Permission = cCommon.eGeofencePermission.Inside;
                                        if (tNode2.InnerText == "O") tFence.Permission = cCommon.eGeofencePermission.Outside;
                                        break;
                                    case "minAlt":
                                        // Parsed at single precision and then widened, so
                                        // altitudes keep only about seven significant digits.
                                        tFence.MinAltitude = Convert.ToSingle(tNode2.InnerText);
                                        break;
                                    case "maxAlt":
                                        tFence.MaxAltitude = Convert.ToSingle(tNode2.InnerText);
                                        break;
                                    case "lat":
                                        // Numbers are parsed with the current culture, which
                                        // matches the ToString calls in SaveToXML.
                                        tFence.CenterLat = Convert.ToDouble(tNode2.InnerText);
                                        break;
                                    case "lng":
                                        tFence.CenterLng = Convert.ToDouble(tNode2.InnerText);
                                        break;
                                    case "radX":
                                        tFence.RadiusX = Convert.ToDouble(tNode2.InnerText);
                                        break;
                                    case "radY":
                                        tFence.RadiusY = Convert.ToDouble(tNode2.InnerText);
                                        break;
                                    case "angle":
                                        tFence.Angle = Convert.ToInt32(tNode2.InnerText);
                                        break;
                                    case "vertices":
                                        // Each vertex child's first child is read as the latitude
                                        // and its next sibling as the longitude. Both arrays grow
                                        // by one, so they stay the same length.
                                        foreach (XmlNode tNode3 in tNode2.ChildNodes)
                                        {
                                            Array.Resize(ref tFence.Latitudes, tFence.Latitudes.Length+1);
                                            Array.Resize(ref tFence.Longitudes, tFence.Longitudes.Length+1);
                                            tFence.Latitudes[tFence.Latitudes.Length-1] = Convert.ToDouble(tNode3.FirstChild.InnerText);
                                            tFence.Longitudes[tFence.Longitudes.Length-1] = Convert.ToDouble(tNode3.FirstChild.NextSibling.InnerText);
                                        }
                                        break;
                                    default:
                                        Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff")+" WARNING: Unknown element in geofence xml: <"+tNode2.Name+">");
                                        break;
                                }
                            }
                            // Grows the list by one and stores the new fence in the last slot.
                            Resize(_geofences.Length + 1);
                            _geofences[_geofences.Length-1]=tFence;
                        }
                        else
                        {
                            // A fence with no attributes is logged and skipped, and the walk
                            // continues with its sibling.
                            cLogicLayer.WriteDebugLog("INVALID GEOFENCE NODE: no type attribute\r\n"+pXML, cCommon.eDebugLevels.Debug);
                        }
                        tNode1 = tNode1.NextSibling;
                    }
                    else
                    {
                        tNode1=tNode1.NextSibling;
                    }
                }
            }
            catch(Exception e)
            {
                // Any parse or conversion failure ends loading here. Fences added before the
                // failure stay in the list, and the rest are dropped.
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff")+" ERROR: in loading geofence XML - at node "+tNode+"\r\n"+pXML+"\r\n" + e.ToString());
            }
        }

        #region Field Access
        public int Length { get { return _geofences.Length; } }
        public bool Locked { get { return _locked; } set { _locked = value; } }
        public cGeofence[] Items { get { return _geofences; } set { _geofences = value; } }
        #endregion

        /// <summary>
        /// Writes every fence in array order under &lt;geofence&gt;&lt;fences&gt;, the layout the
        /// constructor expects. Ids are written as the array index, not the fence's Id, so
        /// reloading numbers the fences 0, 1, 2 in order.
        /// </summary>
        public string SaveToXML()
        {
            StringBuilder tXML = new StringBuilder();
            tXML.Append("<geofence xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:xsd='http://www.w3.org/2001/XMLSchema'>");
            tXML.Append("<fences>");
            for (int i = 0; i < _geofences.Length; i++)
            {
                cGeofence tFence = _geofences[i];
                tXML.Append(string.Format("<fence xsi:type='{0}'>", tFence.GeoType));
                // each fence definition gets a unique Id number
                tXML.Append(string.Format("<id>{0}</id>", i));
                // Name and colour are escaped so that markup characters in them survive as text.
                tXML.Append(string.Format("<name>{0}</name>", SecurityElement.Escape(tFence.Name)));
                tXML.Append(string.Format("<color>{0}</color>", SecurityElement.Escape(tFence.Color)));
                // Writes "I", "O" or "N", the letters that the constructor maps back.
                tXML.Append(string.Format("<permission>{0}</permission>", tFence.Permission == cCommon.eGeofencePermission.Inside ? "I" : (tFence.Permission == cCommon.eGeofencePermission.Outside ? "O" : "N")));
                tXML.Append(string.Format("<minAlt>{0}</minAlt>", tFence.MinAltitude.ToString()));
                tXML.Append(string.Format("<maxAlt>{0}</maxAlt>", tFence.MaxAltitude.ToString()));
                // Only poly fences write vertices; other types write centre, radii and angle. The
                // fields of the other shape are not saved.
                if (tFence.GeoType == "poly")
                {
                    tXML.Append("<vertices>");
                    for (int j = 0; j < tFence.Latitudes.Length; j++)
                    {
                        tXML.Append(string.Format("<vertex><lat>{0}</lat>", tFence.Latitudes[j].ToString()));
                        tXML.Append(string.Format("<lng>{0}</lng></vertex>", tFence.Longitudes[j].ToString()));
                    }
                    tXML.Append("</vertices>");
                }
                else
                {
                    tXML.Append(string.Format("<lat>{0}</lat>", tFence.CenterLat.ToString()));
                    tXML.Append(string.Format("<lng>{0}</lng>", tFence.CenterLng.ToString()));
                    tXML.Append(string.Format("<radX>{0}</radX>", tFence.RadiusX.ToString()));
                    tXML.Append(string.Format("<radY>{0}</radY>", tFence.RadiusY.ToString()));
                    tXML.Append(string.Format("<angle>{0}</angle>", tFence.Angle.ToString()));
                }
                tXML.Append("</fence>");
            }
            tXML.Append("</fences>");
            tXML.Append("</geofence>");
            return tXML.ToString();
        }

        /// <summary>
        /// Array.Resize keeps existing fences up to the new size: growing adds null slots at the
        /// end, and shrinking drops the last ones.
        /// </summary>
        public void Resize(int pNewSize)
        {
            Array.Resize(ref _geofences, pNewSize);
        }
    }
}
