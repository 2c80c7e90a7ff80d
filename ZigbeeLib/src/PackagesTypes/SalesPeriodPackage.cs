/*
 * Parses a semicolon-separated frame into the fields of a sales-period package and lets callers
 * overwrite chosen fields afterwards. The constructor keeps the raw frame text and assigns split
 * positions 0 through 7, in order, to Pcc, Transaction and the six string properties. Set then
 * changes only the fields passed as non-null and returns the same instance, so calls can be
 * chained.
 */
using System;

namespace ZigbeeLib.PackagesTypes
{
    public class SalesPeriodPackage : BasePackage
    {
        // Variables para construir el paquete
        public String DateStart { get; set; }
        public String DateEnd { get; set; }
        public String Consecutive { get; set; }
        public String EmployeeId { get; set; }
        public String NumHoses { get; set; }
        public String BillPrefix { get; set; }

        /// <summary>
        /// The frame must split into at least eight parts, or indexing throws
        /// IndexOutOfRangeException; extra parts are ignored. For example, "P;T;a;b;c;d;e;f" gives
        /// Pcc "P", Transaction "T" and BillPrefix "f".
        /// </summary>
        public SalesPeriodPackage(String frm)
        {
            // Estructura Paquete CF
            // Valores Recibidos
            string[] parts = frm.Split(';');
            this.Frame = frm;
            this.Pcc = parts[0];
            this.Transaction = parts[1];
            this.DateStart = parts[2];
            this.DateEnd = parts[3];
            this.Consecutive = parts[4];
            this.EmployeeId = parts[5];
            this.NumHoses = parts[6];
            this.BillPrefix = parts[7];
        }

        /// <summary>
        /// Null means "keep the current value", so Set cannot clear a field to null, but an empty
        /// string does overwrite it. Frame is not touched here, so after Set the stored frame text
        /// can differ from the fields.
        /// </summary>
        public SalesPeriodPackage Set(String Pcc=null,
                                String Transaction=null,
                                String DateStart=null,
                                String DateEnd=null,
                                String Consecutive=null,
                                String EmployeeId=null,
                                String NumHoses=null,
                                String BillPrefix=null)
        {

            if (Pcc != null)
                this.Pcc = Pcc;

            if (Transaction != null)
                this.Transaction = Transaction;

            if (DateStart != null)
                this.DateStart = DateStart;

            if (DateEnd != null)
                this.DateEnd = DateEnd;

            if (Consecutive != null)
                this.Consecutive = Consecutive;

            if (EmployeeId != null)
                this.EmployeeId = EmployeeId;

            if (NumHoses != null)
                this.NumHoses = NumHoses;

            if (BillPrefix != null)
                this.BillPrefix = BillPrefix;

            return this;
        }
    }
}
