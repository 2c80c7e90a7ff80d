/*
 * Models one sale report frame as a set of string fields. The constructor splits a
 * semicolon-separated frame and copies each position into a named property. Set then overwrites
 * chosen properties and returns the same instance, so calls can be chained. No field is parsed or
 * checked: prices, volumes and totals stay as the raw text from the frame.
 */
using System;

namespace ZigbeeLib.PackagesTypes
{
    public class SalePackage : BasePackage
    {
        /// <summary>
        /// The three wildcard fields are read from positions 20 to 22 of the frame.
        /// </summary>
        public string WildCard1 { get; set; }
        public string WildCard2 { get; set; }
        public string WildCard3 { get; set; }

        public string Date { get; set; }
        public string Receipt { get; set; }

        public string Face { get; set; }

        public string Hose { get; set; }

        public string Product { get; set; }

        public string Ppu { get; set; }

        public string Volume { get; set; }

        public string Money { get; set; }

        public string SaleTotal { get; set; }

        public string ClientId { get; set; }

        public string Plate { get; set; }

        public string Odometer { get; set; }

        public string EmployeeId { get; set; }

        public string VatTaxRate { get; set; }

        public string Consecutive { get; set; }


        
        public string BillPrefix { get; set; }

        public string Bill { get; set; }

        public string PaymentType { get; set; }

        public string Resent { get; set; }

        public string DriverDocument { get; set; }

        public string Checksum { get; set; }

        /// <summary>
        /// Filled only when the frame has at least 26 fields; otherwise it stays null, like
        /// AlternateMoney.
        /// </summary>
        public string AlternatePpu { get; set; }

        public string AlternateMoney { get; set; }

        public string DriverDoc { get; set; }

        public string Prefix { get; set; }


        /// <summary>
        /// Positions 0 to 23 are read unconditionally, so the frame needs at least 24
        /// semicolon-separated fields; a shorter frame throws IndexOutOfRangeException, and a null
        /// frame throws NullReferenceException at Split. Fields past position 25 are ignored.
        /// </summary>
        public SalePackage(string frm)
        {
            string[] parts = frm.Split(';');
            // Keeps the whole unsplit frame on the base class alongside the parsed fields.
            Frame = frm;
            Pcc = parts[0];
            Transaction = parts[1];
            Date = parts[2];
            Receipt = parts[3];
            Face = parts[4];
            Hose = parts[5];
            Product = parts[6];
            Ppu = parts[7];
            Volume = parts[8];
            SaleTotal = parts[9];
            ClientId = parts[10];
            Plate = parts[11];
            Odometer = parts[12];
            EmployeeId = parts[13];
            VatTaxRate = parts[14];
            Consecutive = parts[15];
            BillPrefix = parts[16];
            Bill = parts[17];
            PaymentType = parts[18];
            Resent = parts[19];
            DriverDocument = parts[20];

            WildCard1 = parts[20];
            WildCard2 = parts[21];
            WildCard3 = parts[22];
            Checksum = parts[23];

            // Both alternate values are taken together or not at all: a 25-field frame has
            // parts[24] but still leaves AlternatePpu and AlternateMoney null, because the check
            // needs 26.
            if (parts.Length >= 26)
            {
                AlternatePpu = parts[24];
                AlternateMoney = parts[25];
            }
        }

        /// <summary>
        /// Each argument left null keeps the current value, so Set(Plate: "X") changes one field
        /// only, but no field can be cleared back to null this way; an empty string does overwrite.
        /// With 27 optional parameters, callers pass the ones they want by name.
        /// </summary>
        public SalePackage Set(
            string Pcc = null,
            string Transaction = null,
            string Date = null,
            string Receipt = null,
            string Face = null,
            string Hose = null,
            string Product = null,
            string Ppu = null,
            string Volume = null,
            string Money = null,
            string ClientId = null,
            string Plate = null,
            string Odometer = null,
            string EmployeeId = null,
            string VatTaxRate = null,
            string Consecutive = null,
            string Prefix = null,
            string Bill = null,
            string PaymentType = null,
            string ReSent = null,
            string DriverDoc = null,
            string WildCard1 = null,
            string WildCard2 = null,
            string WildCard3 = null,
            string Checksum = null,
            string AlternatePpu = null,
            string AlternateMoney = null
        )
        {
            // The parameters shadow the properties of the same name, so the this. prefix is what
            // makes each assignment reach the property rather than the argument.
            if (Pcc != null) { this.Pcc = Pcc; }
            if (Transaction != null) { this.Transaction = Transaction; }
            if (Date != null) { this.Date = Date; }
            if (Receipt != null) { this.Receipt = Receipt; }
            if (Face != null) { this.Face = Face; }
            if (Hose != null) { this.Hose = Hose; }
            if (Product != null) { this.Product = Product; }
            if (Ppu != null) { this.Ppu = Ppu; }
            if (Volume != null) { this.Volume = Volume; }
            // Some argument names differ from the property they set: Money writes SaleTotal,
            // Prefix writes BillPrefix, ReSent writes Resent and DriverDoc writes DriverDocument.
            if (Money != null) { this.SaleTotal = Money; }
            if (ClientId != null) { this.ClientId = ClientId; }
            if (Plate != null) { this.Plate = Plate; }
            if (Odometer != null) { this.Odometer = Odometer; }
            if (EmployeeId != null) { this.EmployeeId = EmployeeId; }
            if (VatTaxRate != null) { this.VatTaxRate = VatTaxRate; }
            if (Consecutive != null) { this.Consecutive = Consecutive; }
            if (Prefix != null) { this.BillPrefix = Prefix; }
            if (Bill != null) { this.Bill = Bill; }
            if (PaymentType != null) { this.PaymentType = PaymentType; }
            if (ReSent != null) { this.Resent = ReSent; }
            if (DriverDoc != null) { this.DriverDocument = DriverDoc; }
            if (WildCard1 != null) { this.WildCard1 = WildCard1; }
            if (WildCard2 != null) { this.WildCard2 = WildCard2; }
            if (WildCard3 != null) { this.WildCard3 = WildCard3; }
            if (Checksum != null) { this.Checksum = Checksum; }
            if (AlternatePpu != null) { this.AlternatePpu = AlternatePpu; }
            if (AlternateMoney != null) { this.AlternateMoney = AlternateMoney; }
            // Returning the same instance lets new SalePackage(frame).Set(Receipt: r) be used
            // inline.
            return this;
        }
    }
}
