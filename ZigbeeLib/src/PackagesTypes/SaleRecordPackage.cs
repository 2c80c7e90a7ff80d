/*
 * Builds a sale record from a positional ';'-separated frame and lets callers adjust its fields
 * afterwards. Unlike the labelled parsing in the base class, each value is taken by its index
 * rather than by a two-character code, so Labels stays unset. The properties below only forward to
 * the base properties, so a value set here is the same value seen through a BasePackage reference.
 * Set then overwrites chosen fields and returns the same instance so calls can be chained.
 */
using System;

namespace ZigbeeLib.PackagesTypes
{
   class SaleRecordPackage : BasePackage
   {
      /// <summary>
      /// The frame needs at least 16 parts, or indexing throws IndexOutOfRangeException; any extra
      /// parts are ignored. For example, "A;T1;d1;d2;1;2;3;10;20;100;200;7;5;900;1;FE" gives Pcc
      /// "A", Face "1", Product "3", Ppu "900" and BillPrefix "FE".
      /// </summary>
      public SaleRecordPackage(string frm)
      {
         string[] splFrame = frm.Split(';');         
         // The raw text is kept as received, and later Set calls do not rebuild it.
         this.Frame = frm;
         this.Pcc = splFrame[0];
         this.Transaction = splFrame[1];
         this.DateStart = splFrame[2];
         this.DateEnd = splFrame[3];
         this.Face = splFrame[4];
         this.Hose = splFrame[5];
         this.Product = splFrame[6];
         this.VolumeIni = splFrame[7];
         this.VolumeEnd = splFrame[8];
         this.MoneyIni = splFrame[9];
         this.MoneyEnd = splFrame[10];
         this.Consecutive = splFrame[11];
         this.EmployeeId = splFrame[12];
         this.Ppu = splFrame[13];
         this.LastPackage = splFrame[14];
         this.BillPrefix = splFrame[15];
      }

      /// <summary>
      /// These hide the base properties of the same names and store nothing of their own, so
      /// reading or writing them reads or writes the base values.
      /// </summary>
      public string DateStart { get { return base.DateStart; } set { base.DateStart = value; } }
      public string DateEnd { get { return base.DateEnd; } set { base.DateEnd = value; } }
      public string Face { get { return base.Face; } set { base.Face = value; } }
      public string Hose { get { return base.Hose; } set { base.Hose = value; } }
      public string Product { get { return base.Product; } set { base.Product = value; } }
      public string VolumeIni { get { return base.VolumeIni; } set { base.VolumeIni = value; } }
      public string VolumeEnd { get { return base.VolumeEnd; } set { base.VolumeEnd = value; } }
      public string MoneyIni { get { return base.MoneyIni; } set { base.MoneyIni = value; } }
      public string MoneyEnd { get { return base.MoneyEnd; } set { base.MoneyEnd = value; } }
      public string Consecutive { get { return base.Consecutive; } set { base.Consecutive = value; } }
      public string EmployeeId { get { return base.EmployeeId; } set { base.EmployeeId = value; } }
      public string Ppu { get { return base.Ppu; } set { base.Ppu = value; } }
      public string LastPackage  { get { return base.LastPackage; } set { base.LastPackage = value; } }
      public string BillPrefix { get { return base.BillPrefix; } set { base.BillPrefix = value; } }

      /// <summary>
      /// Only non-null arguments overwrite a field, so omitted ones keep their current value, while
      /// an empty string does overwrite. Transaction and Frame cannot be changed here, so after a
      /// call Frame may no longer match the fields.
      /// </summary>
      public SaleRecordPackage Set(
         string Pcc = null,
         string DateStart = null,
         string DateEnd = null,
         string Face = null,
         string Hose = null,
         string Product = null,
         string VolumeIni = null,
         string VolumeEnd = null,
         string MoneyIni = null,
         string MoneyEnd = null,
         string Consecutive = null,
         string EmployeeId = null,
         string Ppu = null,
         string LastPackage = null,
         string BillPrefix = null)
      {
         if (Pcc != null)
         {
            this.Pcc = Pcc;
         }

         if (DateStart != null)
         {
            this.DateStart = DateStart;
         }

         if (DateEnd != null)
         {
            this.DateEnd = DateEnd;
         }

         if (Face != null)
         {
            this.Face = Face;
         }

         if (Hose != null)
         {
            this.Hose = Hose;
         }

         if (Product != null)
         {
            this.Product = Product;
         }

         if (VolumeIni != null)
         {
            this.VolumeIni = VolumeIni;
         }

         if (VolumeEnd != null)
         {
            this.VolumeEnd = VolumeEnd;
         }

         if (MoneyIni != null)
         {
            this.MoneyIni = MoneyIni;
         }

         if (MoneyEnd != null)
         {
            this.MoneyEnd = MoneyEnd;
         }

         if (Consecutive != null)
         {
            this.Consecutive = Consecutive;
         }

         if (EmployeeId != null)
         {
            this.EmployeeId = EmployeeId;
         }

         if (Ppu != null)
         {
            this.Ppu = Ppu;
         }

         if (LastPackage != null)
         {
            this.LastPackage = LastPackage;
         }

         if (BillPrefix != null)
         {
            this.BillPrefix = BillPrefix;
         }

         return this;
      }
   }
}
