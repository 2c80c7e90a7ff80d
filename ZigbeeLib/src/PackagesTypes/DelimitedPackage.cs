/*
 * Parses one semicolon-separated frame into named string fields by position, filling optional
 * groups only when the frame has enough parts, and lets callers overwrite chosen fields afterwards
 * through Set.
 */
using System;

namespace ZigbeeLib.PackagesTypes
{
    internal class DelimitedPackage: BasePackage
    {
        public String Wildcard1 { get; set; }
        public String Wildcard2 { get; set; }
        public String Cid { get; set; }
        public String Wildcard3 { get; set; }
        public String Cancelation { get; set; }
        public String Consulting { get; set; }

        public String ClientId { get; set; }

        public String FuelType { get; set; }

        public String Odometer { get; set; }

        public String DriverDocument { get; set; }

        public String Face { get; set; }

        public String Resent { get; set; }

        public String Product { get; set; }

        public String SuicValidation { get; set; }

        /// <summary>
        /// Parts 0 to 2 are required, and a frame with fewer parts throws IndexOutOfRangeException.
        /// A group is filled only when every part it reads exists: 4 parts add FuelType, 7 add
        /// parts 4 to 6, 11 add parts 7 to 10, and 12 add Product. Example: "A;B;C;D;E" has 5
        /// parts, so it fills Pcc, Transaction, ClientId and FuelType and leaves Odometer and every
        /// later field null.
        /// </summary>
        public DelimitedPackage(string frm)
        {
            var parts = frm.Split(';');
            Frame = frm;
            Pcc = parts[0];
            Transaction = parts[1];
            ClientId = parts[2];
            if (parts.Length >= 4)
            {
                FuelType = parts[3];
            }
            if (parts.Length >= 7)
            {
                // Each of parts 4 to 6 is stored under two properties, a named one and a Wildcard
                // one, so either name reads the same value.
                Odometer = parts[4];
                Wildcard1 = parts[4];
                DriverDocument = parts[5];
                Wildcard2 = parts[5];
                Cid = parts[6];
                Wildcard3 = parts[6];
            }
            if (parts.Length >= 11)
            {
                Face = parts[7];
                Resent = parts[8];
                Cancelation = parts[9];
                Consulting = parts[10];
            }
            if (parts.Length >= 12)
            {
                Product = parts[11];
            }
        }

        /// <summary>
        /// Only non-null arguments overwrite, so a field cannot be set back to null here. Frame is
        /// not rebuilt and still holds the text first parsed. Returns this so calls can be chained.
        /// </summary>
        public DelimitedPackage Set(String ClientId = null, String SuicValidation = null, String Odometer = null,
            String Wildcard1 = null, String DriverDocument = null, String Wildcard2 = null, String Cid = null,
            String Wildcard3 = null, String Face = null, String Resent = null, String Cancelation = null, String Consulting = null, String Product = null)
        {
            if (ClientId != null)
                this.ClientId = ClientId;
            if (SuicValidation != null)
                this.FuelType = SuicValidation;
            if (Odometer != null)
                this.Odometer = Odometer;
            if (Wildcard1 != null)
                this.Wildcard1 = Wildcard1;
            if (DriverDocument != null)
                this.DriverDocument = DriverDocument;
            if (Wildcard2 != null)
                this.Wildcard2 = Wildcard2;
            if (Cid != null)
                this.Cid = Cid;
            if (Wildcard3 != null)
                this.Wildcard3 = Wildcard3;
            if (Face != null)
                this.Face = Face;
            if (Resent != null)
                this.Resent = Resent;
            if (Cancelation != null)
                this.Cancelation = Cancelation;
            if(Consulting != null)
                this.Consulting = Consulting;
            if (Product != null)
                this.Product = Product;
            return this;
        }

    }
}
