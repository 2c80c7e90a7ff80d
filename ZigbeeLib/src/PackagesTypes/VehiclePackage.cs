/*
 * Parses a semicolon-separated vehicle frame into named string fields by position, and lets
 * callers overwrite chosen fields afterwards through a chainable Set. Frame, Pcc and Transaction
 * are assigned here but declared in BasePackage.
 */
using System;
using System.Security.Cryptography;

namespace ZigbeeLib.PackagesTypes
{
	class VehiclePackage : BasePackage
	{
        public string Cid { get; set; }
        public string Cancelation { get; set; }
        public string Document { get; set; }

        public string Plate { get; set; }

        public string FuelType { get; set; }

        public string Odometer { get; set; }

        public string DriverDocument { get; set; }

        public string Face { get; set; }

        public string Resent { get; set; }

        public string Product { get; set; }

        /// <summary>
        /// Fields are read by fixed index, so the frame needs at least eleven parts or indexing
        /// throws IndexOutOfRangeException. A twelfth part, when present, becomes Product;
        /// otherwise Product stays null. For example "P;T;D;ABC;G;100;DD;C;F;0;0" yields Pcc "P",
        /// Plate "ABC", Cancelation "0" and no Product.
        /// </summary>
        public VehiclePackage(string frm){
            string[] parts = frm.Split(';');
            this.Frame = frm;
            this.Pcc = parts[0];
            this.Transaction = parts[1];
            this.Document = parts[2];
            this.Plate = parts[3];
            this.FuelType = parts[4];
            this.Odometer = parts[5];
            this.DriverDocument = parts[6];
            this.Cid = parts[7];
            this.Face = parts[8]; 
            this.Resent = parts[9];
            this.Cancelation = parts[10];
            if (parts.Length > 11){
                this.Product = parts[11];
            }
        }

        /// <summary>
        /// Only non-null arguments overwrite, so Set cannot clear a field to null, though an empty
        /// string does replace it. Transaction is not settable here, and Frame is left as parsed.
        /// The same instance is returned for chaining.
        /// </summary>
        public VehiclePackage Set(string Pcc = null, string Document=null, string Plate=null, string FuelType=null, string Odometer=null,
            string DriverDocument = null, string Cid = null, string Face = null, string Resent = null, string Cancelation = null,
            string Product = null)
        {
            if (Pcc != null){
                this.Pcc = Pcc;
            }

            if (Document != null){
                this.Document = Document;
            }

            if (Plate != null){
                this.Plate = Plate;
            }

            if (FuelType != null){
                this.FuelType = FuelType;
            }

            if (Odometer != null){
                this.Odometer = Odometer;
            }

            if (DriverDocument != null){
                this.DriverDocument = DriverDocument;
            }

            if (Cid != null){
                this.Cid = Cid;
            }

            if (Face != null){
                this.Face = Face;
            }

            if (Resent != null){
                this.Resent = Resent;
            }

            if (Cancelation != null){
                this.Cancelation = Cancelation;
            }

            if (Product != null){
                this.Product = Product;
            }

            return this;
        }
	}
}
