/*
 * Holds one GPS fix and derives its Valid flag from FixType. The full constructor stores every
 * value and sets Valid. CopyFrom merges another fix into this one: it always overwrites time and
 * position, but keeps this datum's optional values wherever the source has none. An altitude above
 * 10000 is logged but still stored.
 */
using System;
using System.Collections.Generic;

using rendara;

namespace rendara
{
    public class cGPSDatum
    {
        public DateTime Time;
        public double Latitude;
        public double Longitude;
        public double? Speed;
        public double? Altitude;
        public double? Track;
        public double? DOP;
        public int? NumberOfSatellites;
        /// <summary>
        /// The default '/' does not pass the Valid test, so a datum built with the empty
        /// constructor stays invalid until CopyFrom fills it.
        /// </summary>
        public char? FixType = '/';
        /// <summary>
        /// Is this a valid GPS datum or not?
        /// </summary>
        private bool _valid;
        

        public cGPSDatum()
        { }

        public cGPSDatum(DateTime pTime, double pLatitude, double pLongitude, double? pSpeed, double? pAltitude, double? pTrack, double? pDOP, char? pFixType, int? pNumberOfSatellites)
        {
            this.Time = pTime;
            this.Latitude = pLatitude;
            this.Longitude = pLongitude;
            this.Speed = pSpeed;
            this.Altitude = pAltitude;
            if ((pAltitude.HasValue) && (pAltitude > 10000))
            {
                cLogicLayer.WriteDebugLog("ALTITUDE ERROR: Exceeded 10000m AMSL",cCommon.eDebugLevels.GPS);
            }
            this.Track = pTrack;
            this.DOP = pDOP;
            this.FixType = pFixType;
            this.NumberOfSatellites = pNumberOfSatellites;

            // Valid is true only when FixType holds the character with code 51; a null FixType
            // yields 0 through GetValueOrDefault, and so false.
            this.Valid = ((int?)FixType).GetValueOrDefault() == 51;
        }

        #region field accessors
        /// <summary>
        /// Can be set directly, but the constructor and CopyFrom both overwrite it from FixType.
        /// </summary>
        public bool Valid { get { return _valid; } set { _valid = value; } }
        #endregion

        public void CopyFrom(cGPSDatum pGPS)
        {
            this.Time = pGPS.Time;
            this.Latitude = pGPS.Latitude;
            this.Longitude = pGPS.Longitude;
            // A null optional field in the source leaves this datum's value untouched, so a sparse
            // update keeps the earlier speed, altitude and so on.
            if (pGPS.Speed.HasValue) this.Speed = pGPS.Speed;
            if (pGPS.Altitude.HasValue) this.Altitude = pGPS.Altitude;
            // Checks the merged altitude, so a high value kept from before is logged again on each
            // copy.
            if ((Altitude.HasValue) && (Altitude > 10000))
            {
                cLogicLayer.WriteDebugLog("ALTITUDE ERROR: (" + Altitude.ToString()+") Exceeded 10000m AMSL", cCommon.eDebugLevels.GPS);
            }

            if (pGPS.Track.HasValue) this.Track = pGPS.Track;
            if (pGPS.DOP.HasValue) this.DOP = pGPS.DOP;
            if (pGPS.FixType.HasValue) this.FixType = pGPS.FixType;
            if (pGPS.NumberOfSatellites.HasValue) this.NumberOfSatellites = pGPS.NumberOfSatellites;
            // Recomputed from the merged FixType, which is this datum's earlier one when the
            // source had none.
            this.Valid = ((int?)FixType).GetValueOrDefault() == 51;
        }
    }
}
