/*
 * Checks sale, hose-close and final-close frames before they reach an integration. On a refused
 * frame it sets Response to a NACK text for the panel and logs a warning. Each Validate call first
 * resets Response and Ignore through Start; ContainsErrors is only assigned by ValidateCloseEnd.
 * Hose closes build up per pcc in closeHoses, and a counter that went backwards marks that pcc in
 * periodErrors. ValidateCloseEnd then compares the stored count with the final close, sets
 * ContainsErrors and clears both for that pcc, so a period's hose closes must come before its
 * final close.
 */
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

		/// <summary>
		/// Rechaza la trama con la respuesta para el panel
		/// </summary>
		private bool Refuse (string response, string message, params object[] args)
		{
			Response = response;
			logger.Warn (message, args);
			return false;
		}

		/// <summary>
		/// A value that does not parse as a long, such as null, empty or "12.5", fails the check.
		/// An empty argument list passes.
		/// </summary>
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
			// Frames start with ';', so parts[0] is empty and parts[3] is the fourth field. That
			// field goes into the NACK only when there are at least four parts; otherwise the NACK
			// carries an empty field.
			string[] parts = frame.Split (';');
			if (parts.Length < 24)
				return Refuse (string.Format (";NACK;{0};01", parts.Length > 3 ? parts[3] : ""), "Venta incompleta para {0}: {1}", name, frame);
			SalePackage sale = new SalePackage (frame);
			if (!AreWholeNumbers (sale.Volume, sale.SaleTotal, sale.Ppu))
				return Refuse (string.Format (";NACK;{0};03", sale.Receipt), "Venta con datos inconsistentes para {0}: {1}", name, frame);
			return true;
		}

		public bool ValidateCloseHose (string pcc, string frame)
		{
			Start ();
			if (frame.Split (';').Length < 16)
				return Refuse (";CI;NACK;01", "Cierre de manguera incompleto en {0}: {1}", pcc, frame);
			SaleRecordPackage close = new SaleRecordPackage (frame);
			if (!closeHoses.ContainsKey (pcc))
				closeHoses.Add (pcc, new List<string> ());
			// A repeat is an exact text match against the closes stored since the last final
			// close. It is answered with ACK0 plus the consecutive, and Ignore is set so the
			// caller does not forward it. Only frames that passed the number check are ever
			// stored.
			if (ignoreRepeated && closeHoses[pcc].Contains (frame)) {
				Ignore = true;
				Response = ";CI;ACK0;" + close.Consecutive;
				logger.Info ("Cierre de manguera repetido en {0}. Se ignora", pcc);
				return true;
			}
			if (!AreWholeNumbers (close.VolumeIni, close.VolumeEnd, close.MoneyIni, close.MoneyEnd))
				return Refuse (";CI;NACK;03", "Cierre de manguera con datos inconsistentes en {0}: {1}", pcc, frame);
			// For example, VolumeIni 500 and VolumeEnd 400 flags the pcc, but the frame is still
			// stored and accepted. The error only shows later, in ContainsErrors.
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
			if (frame.Split (';').Length < 10)
				return Refuse (";CF;NACK;01", "Cierre final incompleto en {0}: {1}", pcc, frame);
			// A final close with no hose closes gets the same 01 code as a frame that is too
			// short.
			if (!closeHoses.ContainsKey (pcc) || closeHoses[pcc].Count == 0)
				return Refuse (";CF;NACK;01", "Cierre final sin cierres de manguera en {0}", pcc);
			int numHoses;
			SalesPeriodPackage period = new SalesPeriodPackage (frame);
			// For example, two stored hose closes and NumHoses "3" give true, and so does a
			// non-numeric NumHoses.
			ContainsErrors = periodErrors.Contains (pcc) || !int.TryParse (period.NumHoses, out numHoses) || numHoses != closeHoses[pcc].Count;
			// Clearing here starts a new period for this pcc whether or not errors were found.
			closeHoses.Remove (pcc);
			periodErrors.Remove (pcc);
			return true;
		}
	}
}
