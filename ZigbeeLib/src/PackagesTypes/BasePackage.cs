using System;
using System.Collections.Generic;

namespace ZigbeeLib.PackagesTypes
{
   /// <summary>
   /// Holds the fields of a panel frame. Every value is kept as the raw string from the frame, with
   /// no numeric or date parsing.
   /// </summary>
   public class BasePackage
   {
      /// <summary>
      /// Parses "pcc;transaction;LLvalue;LLvalue..." where LL is a two-character label. Example:
      /// "P1;77;0D12500;0F2" gives Pcc "P1", Transaction "77", Ppu "12500" and Hose "2".
      /// </summary>
      public void ConvertFlaggedFrame(string frm)
      {
         //Division del paquete por ;
         //Extraigo el PCC
         //Extraigo el id de la transaccion
         //Extraigo cada uno de los token que vienen en el paquete
         string[] splFrame = frm.Split(';');
         this.Pcc = splFrame[0];
         this.Transaction = splFrame[1];
         string val = string.Empty;
         // Labels is rebuilt on every call, but the properties are not reset: a property whose
         // label is missing from the new frame keeps its earlier value.
         this.Labels = new Dictionary<string,string>();
         // Starts at index 2 because the first two fields are positional, not labelled.
         for (int i = 2; i < splFrame.Length; i++)
         {
            // Tokens under two characters, such as the empty one after a trailing ';', are
            // skipped; a bare label like "0F" yields an empty value.
            if (splFrame[i].Length < 2)
            {
               continue;
            }
            val = splFrame[i].Substring(2);
            // A repeated label keeps its last value, both here and in the matching property.
            this.Labels[splFrame[i].Substring(0,2)] = val;
            // Matching is case-sensitive, so "0a" does not set EmployeeId. Unknown or lowercase
            // labels stay only in Labels.
            switch (splFrame[i].Substring(0, 2))
            {
               // Each case stores the same val already put in Labels, so both views agree after
               // parsing, except that EmployeeId may come from either 0A or 4C.
               case "01":
                  this.ResponseCode = val;
                  break;
               case "02":
                  this.Consecutive = val;
                  break;
               case "03":
                  this.Resent = val;
                  break;
               case "04":
                  this.Recuperated = val;
                  break;
               case "05":
                  this.LastPackage = val;
                  break;
               // The checksum is only stored; nothing here checks it against the frame.
               case "06":
                  this.Checksum = val;
                  break;
               case "07":
                  this.ErrorMessage = val;
                  break;
               case "08":
                  this.PrintMessage = val;
                  break;
               case "09":
                  this.ScreenWarning = val;
                  break;
               // EmployeeId is also filled by label 4C; whichever of 0A and 4C comes later in the
               // frame wins.
               case "0A":
                  this.EmployeeId = val;
                  break;
               case "0B":
                  this.Product = val;
                  break;
               case "0C":
                  this.FuelType = val;
                  break;
               case "0D":
                  this.Ppu = val;
                  break;
               case "0E":
                  this.Face = val;
                  break;
               case "0F":
                  this.Hose = val;
                  break;
               case "10":
                  this.ClientId = val;
                  break;
               case "11":
                  this.Document = val;
                  break;
               case "12":
                  this.Plate = val;
                  break;
               case "13":
                  this.InternalVehicleCode = val;
                  break;
               case "14":
                  this.VehicleNumber = val;
                  break;
               case "15":
                  this.DriverDocument = val;
                  break;
               case "16":
                  this.DriverName = val;
                  break;
               case "17":
                  this.ClientName = val;
                  break;
               case "18":
                  this.ClientNameShort = val;
                  break;
               case "19":
                  this.Phone = val;
                  break;
               case "1A":
                  this.Address = val;
                  break;
               case "1B":
                  this.Odometer = val;
                  break;
               case "1C":
                  this.SaleTotal = val;
                  break;
               case "1D":
                  this.Volume = val;
                  break;
               case "1E":
                  this.AuthType = val;
                  break;
               case "1F":
                  this.Points = val;
                  break;
               case "20":
                  this.ProductList = val;
                  break;
               case "21":
                  this.BillDueDate = val;
                  break;
               case "22":
                  this.ApprovalId = val;
                  break;
               case "23":
                  this.ClientBalance = val;
                  break;
               case "24":
                  this.ImplicitVatTax = val;
                  break;
               case "25":
                  this.VatTaxRate = val;
                  break;
               case "26":
                  this.Taxes = val;
                  break;
               case "27":
                  this.DiscountMoneyPpu = val;
                  break;
               case "28":
                  this.DiscountPorcentage = val;
                  break;
               case "29":
                  this.DiscountMoneyTotal = val;
                  break;
               case "2A":
                  this.DateStart = val;
                  break;
               case "2B":
                  this.DateEnd = val;
                  break;
               case "2C":
                  this.Receipt = val;
                  break;
               case "2D":
                  this.Bill = val;
                  break;
               case "2E":
                  this.BillPrefix = val;
                  break;
               case "2F":
                  this.TurnId = val;
                  break;
               case "30":
                  this.Handling = val;
                  break;
               case "31":
                  this.VolumeIni = val;
                  break;
               case "32":
                  this.VolumeEnd = val;
                  break;
               case "33":
                  this.MoneyIni = val;
                  break;
               case "34":
                  this.MoneyEnd = val;
                  break;
               case "35":
                  this.NumHoses = val;
                  break;
               case "36":
                  this.EmployeeNameShort = val;
                  break;
               case "37":
                  this.PccList = val;
                  break;
               case "38":
                  this.Date = val;
                  break;
               case "39":
                  this.ComPort = val;
                  break;
               // Labels jump from 39 to 40 here; 3A to 3F and 46 to 49 have no property and are
               // kept only in Labels.
               case "40":
                  this.ComIsSerial = val;
                  break;
               case "41":
                  this.Username = val;
                  break;
               case "42":
                  this.Password = val;
                  break;
               case "43":
                  this.PasswordHash = val;
                  break;
               case "44":
                  this.Role = val;
                  break;
               case "45":
                  this.RoleAlias = val;
                  break;
               case "4A":
                  this.VersionNumber = val;
                  break;
               case "4B":
                  this.EmployeeDocument = val;
                  break;
               // Second label for EmployeeId; see 0A.
               case "4C":
                  this.EmployeeId = val;
                  break;
               case "4D":
                  this.ErrorCode = val;
                  break;
               case "4E":
                  this.GasRevisionDate = val;
                  break;
               case "4F":
                  this.GasChipIsValid = val;
                  break;
               // Labels 50 to 5D give one close value per face and hose: faces 1 to 4 have hoses 1
               // to 3, faces 5 and 6 only hose 1.
               case "50":
                  this.CloseFace1Hose1 = val;
                  break;
               case "51":
                  this.CloseFace1Hose2 = val;
                  break;
               case "52":
                  this.CloseFace1Hose3 = val;
                  break;
               case "53":
                  this.CloseFace2Hose1 = val;
                  break;
               case "54":
                  this.CloseFace2Hose2 = val;
                  break;
               case "55":
                  this.CloseFace2Hose3 = val;
                  break;
               case "56":
                  this.CloseFace3Hose1 = val;
                  break;
               case "57":
                  this.CloseFace3Hose2 = val;
                  break;
               case "58":
                  this.CloseFace3Hose3 = val;
                  break;
               case "59":
                  this.CloseFace4Hose1 = val;
                  break;
               case "5A":
                  this.CloseFace4Hose2 = val;
                  break;
               case "5B":
                  this.CloseFace4Hose3 = val;
                  break;
               case "5C":
                  this.CloseFace5Hose1 = val;
                  break;
               case "5D":
                  this.CloseFace6Hose1 = val;
                  break;
               case "5E":
                  this.AlternatePpu = val;
                  break;
               case "5F":
                  this.AlternateMoney = val;
                  break;
               // PaymentType has the highest label even though its property is declared next to
               // AuthType.
               case "60":
                  this.PaymentType = val;
                  break;
            }
         }
      }
      /// <summary>
      /// Frame is never set by ConvertFlaggedFrame. Pcc and Transaction are virtual, so a subclass
      /// override also receives the parsed values.
      /// </summary>
      public virtual string Frame{get;set;}
      public virtual string Transaction{get;set;}
      public virtual string Pcc{get;set;}

      /// <summary>
      /// Null until ConvertFlaggedFrame runs. Keys are the two-character labels exactly as they
      /// appear in the frame.
      /// </summary>
      public Dictionary<string, string> Labels { get; private set; }

      /// <summary>
      /// The Int, ASCII and DateTime notes below describe the field in the frame; the properties
      /// themselves are all strings.
      /// </summary>
      public string ResponseCode{get;set;} //	01	Código de Respuesta	Int
      public string Consecutive{get;set;} //	02	Consecutivo venta	Int
      public string Resent{get;set;} //	03	Código de Transacción reenviada	Int
      /// <summary>
      /// Filled from labels 04, 05 and 06, this one and the next two.
      /// </summary>
      public string Recuperated { get; set; }
      public string LastPackage { get; set; }
      public string Checksum { get; set; }
      public string ErrorMessage { get; set; }//	07	Mensaje de Error	ASCII
      public string PrintMessage { get; set; }//	08	Muestra Un mensaje de Impresora	ASCII
      public string ScreenWarning { get; set; }//	09 Indica 3 tipos de mensajes	Int
      public string EmployeeId { get; set; }//	0A / 4C	No de empleado	Int
      public string Product { get; set; }//	0B	No de producto	Int
      public string FuelType { get; set; }//	0C	Tipo de producto ( String )	ASCII
      public string Ppu { get; set; }//	0D	Precio Por Unidad	Int
      public string Face { get; set; }//	0E	Cara ( de surtidor)	Int
      public string Hose { get; set; }//	0F	Manguera (de surtidor)	Int
      public string ClientId { get; set; }//	10	Código de Cliente	Int
      public string Document { get; set; }//	11	Numero de Cedula del cliente	ASCII
      public string Plate { get; set; }//	12	Numero de placa del vehículo	ASCII
      public string InternalVehicleCode { get; set; }//	13	Código Interno del vehículo del cliente	Int
      public string VehicleNumber { get; set; }//	14	Número del vehículo del cliente( No. de de la placa)	Int
      public string DriverDocument { get; set; }//	15	Cedula del conductor del vehículo	ASCII
      public string DriverName { get; set; }//	16	Nombre del conductor	ASCII
      public string ClientName { get; set; }//	17	Apellidos del cliente	ASCII
      public string ClientNameShort { get; set; }//	18	Nombres del cliente	ASCII
      public string Phone { get; set; }//	19	Teléfono del cliente	ASCII
      public string Address { get; set; }//	1A	Dirección del cliente	ASCII
      public string Odometer { get; set; }//	1B	Odometro del vehículo	LongC
      public string SaleTotal { get; set; }//	1C	Total de la venta	Int
      public string Volume { get; set; }//	1D	Volumen vendido	Int
      public string AuthType { get; set; }//	1E	Método de autorización de la extracción	Int
      public string PaymentType { get; set; }//	60	Método de pago	Int
      public string Points { get; set; }//	1F	Puntos de Acumulación de la venta	Int
      public string ProductList { get; set; }//	20	Lista de productos permitidos	Int
      public string BillDueDate { get; set; }//	21	La fecha de vencimiento de la factura en AAAAMMDD	ASCII
      public string ApprovalId { get; set; }//	22	Identificador de aprobación para el servicio	ASCII
      public string ClientBalance { get; set; }//	23	Muestra el # de días desde la compra a la fecha de hoy	Int
      public string ImplicitVatTax { get; set; }//	24	Muestra el IVA de la venta	Int
      public string VatTaxRate { get; set; }//	25	Muestra la Tarifa de IVA de la venta	Num
      public string Taxes { get; set; }//	26	Muestra los impuestos de la venta	Int
      public string DiscountMoneyPpu { get; set; }//	27	Muestra el descuento aplicado al precio por unidad	Int
      /// <summary>
      /// Labels 28 and 29 have no declared frame type.
      /// </summary>
      public string DiscountPorcentage { get; set; }//	28	Muestra el porcentaje de descuento	  
      public string DiscountMoneyTotal { get; set; }//	29	Muestra el descuento aplicado al total de la venta	  
      public string DateStart { get; set; }//	2A	Fecha en que la venta inició	DateTime
      public string DateEnd { get; set; }//	2B	Hora en que la venta ha finalizado	DateTime
      public string Receipt { get; set; }//	2C	Número de recibo de la venta	Int
      public string Bill { get; set; }//	2D	Número de factura de la venta sin el prefijo	Int
      public string BillPrefix { get; set; }//	2E	Prefijo de la factura de venta	
      public string TurnId { get; set; }//	2F	Turno de la venta	Int
      public string Handling { get; set; }//	30	Manguera (de producto) en el tubo	Int
      public string VolumeIni { get; set; }//	31	Contador de volumen en el totalizador	Long
      public string VolumeEnd { get; set; }//	32	Contador de volumen fin	Long
      public string MoneyIni { get; set; }//	33	Contador de dinero en el totalizador	Long
      public string MoneyEnd { get; set; }//	34	Contador de dinero fin	Long
      public string NumHoses { get; set; }//	35	Número de mangueras que tiene la cara (surtidor)	Int
      public string EmployeeNameShort { get; set; }//	36	Nombre del empleado	ASCII
      public string PccList { get; set; }//	37	Lista de PCC registrados en la estación	ASCII
      public string Date { get; set; }//	38	La fecha de proceso actual en el panel	DateTime
      public string ComPort { get; set; }//	39	El puerto de Comunicacion es COM	Int
      public string ComIsSerial { get; set; }//	40	Determina si el PuertCOM es o no serial	Int
      public string Username { get; set; }//	41	Nombre de usuario en el panel	ASCII
      public string Password { get; set; }//	42	Clave de usuario en el panel	ASCII
      public string PasswordHash { get; set; }//	43	Almacena la clave de usuario hasheada	ASCII
      public string Role { get; set; }//	44	Roles del usuario en el panel	ASCII
      public string RoleAlias { get; set; }//	45	Alias de los Roles del usuario en el panel	ASCII
      public string VersionNumber { get; set; }//	4A	Número de Versión del Software	ASCII
      public string EmployeeDocument { get; set; }//	4B	Almacena el documento del Empleado	ASCII
      public string ErrorCode { get; set; }//	4D	Codigo de error que entrega autorizador	Int
      public string GasRevisionDate { get; set; }//	4E	Fecha de Ultima revisión del GasChip	DateTime
      public string GasChipIsValid { get; set; }//	4F	GasChip es Valido = 1 si es VALIDO GasChip	Int
      public string CloseFace1Hose1 { get; set; }//	50	Envio de arqueo hose 1 cara 1	Int
      public string CloseFace1Hose2 { get; set; }//	51	Envio de arqueo hose 2 cara 1	Int
      public string CloseFace1Hose3 { get; set; }//	52	Envio de arqueo hose 3 cara 1	Int
      public string CloseFace2Hose1 { get; set; }//	53	Envio de arqueo hose 1 cara 2	Int
      public string CloseFace2Hose2 { get; set; }//	54	Envio de arqueo hose 2 cara 2	Int
      public string CloseFace2Hose3 { get; set; }//	55	Envio de arqueo hose 3 cara 2	Int
      public string CloseFace3Hose1 { get; set; }//	56	Envio de arqueo hose 1 cara 3	Int
      public string CloseFace3Hose2 { get; set; }//	57	Envio de arqueo hose 2 cara 3	Int
      public string CloseFace3Hose3 { get; set; }//	58	Envio de arqueo hose 3 cara 3	Int
      public string CloseFace4Hose1 { get; set; }//	59	Envio de arqueo hose 1 cara 4	Int
      public string CloseFace4Hose2 { get; set; }//	5A	Envio de arqueo hose 2 cara 4	Int
      public string CloseFace4Hose3 { get; set; }//	5B	Envio de arqueo hose 3 cara 4	Int
      public string CloseFace5Hose1 { get; set; }//	5C	Envio de arqueo hose 1 cara 5	Int
      public string CloseFace6Hose1 { get; set; }//	5D	Envio de arqueo hose 1 cara 6	Int      
      public string AlternatePpu{get;set;}//	5E	ppu de la venta en Otra Moneda	Int
      public string AlternateMoney{get;set;}//	5F	Moneda de la venta	Int

      public string CreateFrame(string format)
      {
         return "";
      }
   }

}
