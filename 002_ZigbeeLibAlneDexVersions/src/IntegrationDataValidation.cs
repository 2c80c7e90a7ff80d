using System;
using System.Collections.Generic;
using NLog;
using ZigbeeLib.PackagesTypes;

namespace ZigbeeLib.AlneDex.Versions
{
	/// <summary>
	/// Valida ventas y cierres antes de enviarlos a una integración. Las tramas llegan sin el pcc (;VE;...).
	/// </summary>
	public class IntegrationDataValidation
	{
		private string name;
		private Logger logger;
		private bool ignoreRepeated;

		/// <summary>
		/// Cierres de manguera tomados por pcc desde su último cierre final
		/// </summary>
		private Dictionary<string, List<string>> closeHoses = new Dictionary<string, List<string>> ();

		/// <summary>
		/// Pccs cuyo periodo contiene cierres con errores
		/// </summary>
		private HashSet<string> periodErrors = new HashSet<string> ();

		public string Response { get; private set; }
		public bool Ignore { get; private set; }
		public bool ContainsErrors { get; private set; }

		public IntegrationDataValidation (string name, Logger logger, bool ignoreRepeated)
		{
			this.name = name;
			this.logger = logger;
			this.ignoreRepeated = ignoreRepeated;
		}

		private void Start ()
		{
			Response = string.Empty;
			Ignore = false;
		}

		private static bool AreWholeNumbers (params string[] values)
		{
			long number;
			foreach (string value in values) {
				if (!long.TryParse (value, out number))
					return false;
			}
			return true;
		}

		public bool ValidateSale (string frame)
		{
			Start ();
			string[] parts = frame.Split (';');
			if (parts.Length < 24) {
				Response = string.Format (";NACK;{0};01", parts.Length > 3 ? parts[3] : "");
				logger.Warn ("Venta incompleta para {0}: {1}", name, frame);
				return false;
			}
			SalePackage sale = new SalePackage (frame);
			if (!AreWholeNumbers (sale.Volume, sale.SaleTotal, sale.Ppu)) {
				Response = string.Format (";NACK;{0};03", sale.Receipt);
				logger.Warn ("Venta con datos inconsistentes para {0}: {1}", name, frame);
				return false;
			}
			return true;
		}

		public bool ValidateCloseHose (string pcc, string frame)
		{
			Start ();
			if (frame.Split (';').Length < 16) {
				Response = ";CI;NACK;01";
				logger.Warn ("Cierre de manguera incompleto en {0}: {1}", pcc, frame);
				return false;
			}
			SaleRecordPackage close = new SaleRecordPackage (frame);
			if (!closeHoses.ContainsKey (pcc))
				closeHoses.Add (pcc, new List<string> ());
			if (ignoreRepeated && closeHoses[pcc].Contains (frame)) {
				Ignore = true;
				Response = ";CI;ACK0;" + close.Consecutive;
				logger.Info ("Cierre de manguera repetido en {0}. Se ignora", pcc);
				return true;
			}
			if (!AreWholeNumbers (close.VolumeIni, close.VolumeEnd, close.MoneyIni, close.MoneyEnd)) {
				Response = ";CI;NACK;03";
				logger.Warn ("Cierre de manguera con datos inconsistentes en {0}: {1}", pcc, frame);
				return false;
			}
			if (long.Parse (close.VolumeEnd) < long.Parse (close.VolumeIni) || long.Parse (close.MoneyEnd) < long.Parse (close.MoneyIni)) {
				periodErrors.Add (pcc);
				logger.Warn ("Cierre de manguera con contadores finales menores a los iniciales en {0}", pcc);
			}
			closeHoses[pcc].Add (frame);
			return true;
		}

		public bool ValidateCloseEnd (string pcc, string frame)
		{
			Start ();
			if (frame.Split (';').Length < 10) {
				Response = ";CF;NACK;01";
				logger.Warn ("Cierre final incompleto en {0}: {1}", pcc, frame);
				return false;
			}
			if (!closeHoses.ContainsKey (pcc) || closeHoses[pcc].Count == 0) {
				Response = ";CF;NACK;01";
				logger.Warn ("Cierre final sin cierres de manguera en {0}", pcc);
				return false;
			}
			int numHoses;
			SalesPeriodPackage period = new SalesPeriodPackage (frame);
			ContainsErrors = periodErrors.Contains (pcc) || !int.TryParse (period.NumHoses, out numHoses) || numHoses != closeHoses[pcc].Count;
			closeHoses.Remove (pcc);
			periodErrors.Remove (pcc);
			return true;
		}
	}
}
