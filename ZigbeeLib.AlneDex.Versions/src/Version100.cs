/*
 * Forwards frames and requests from fuel stations to a remote web service through a
 * semicolon-separated query API, then turns each reply into the Response, IsFinal and IgnoreAnswer
 * values the caller reads next. Settings reads the configuration section named by Name, and
 * Startup then builds the validator and the web client. After that, ProcessPackage dispatches
 * frames by their two-letter type and MakeRequest dispatches named requests. Most handlers call
 * DominusClient.Go with the base URL plus a path and the query text, check the reply's length or
 * markers, and reshape it. Shared state carries over between calls: partial hose closes for each
 * pcc wait for the final close, and timestamps throttle panel and CDG status sends.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Nini.Config;
using NLog;
using ZigbeeLib.Exceptions;

namespace ZigbeeLib.AlneDex.Versions
{
	/// <summary>
	/// The caller reads Response, IsFinal and IgnoreAnswer after each ProcessPackage or MakeRequest
	/// call, so these properties describe the most recent call.
	/// </summary>
	class Version100 : IIntegration
	{
		Logger logger = NLog.LogManager.GetLogger ("Dominus");

		/// <summary>
		/// Base address for every query; each handler appends a path and the query text to it.
		/// Settings replaces it.
		/// </summary>
		protected string settingsDominusUrl = "http://gasstation-server.example/web";
		/// <summary>
		/// When true, the web client sends without encryption. Startup applies it, and so does
		/// every replacement client created in ProcessPackage.
		/// </summary>
		protected bool settingsDisableCrypto = false;
			
		/// <summary>
		/// Se almacenan los últimos envíos de STATUS_PANEL por Dominus
		/// </summary>
		private Dictionary<string, DateTime> last_sent_status = new Dictionary<string, DateTime>();

		/// <summary>
		/// Almacena los pedazos de las mangueras con cierres parciales. En estos cierres se envia la lista de mangueras
		/// cerradas parcialmente pero solo se envian los datos finales.
		/// </summary>
		protected Dictionary<string, List<string>> _close_hoses = new Dictionary<string, List<string>> ();

		/// <summary>
		/// Contiene la fecha de la última consulta al CDG para envío a Dominus.
		/// </summary>
		DateTime lastCdgStatus = new DateTime(2013, 1, 1);

		/// <summary>
		/// Validador de datos antes de registrar ventas, cierres, cancelaciones, etc
		/// </summary>
		protected IntegrationDataValidation validator;

		/// <summary>
		/// Contiene la contraseña actual, para enviar a dominus operaciones autenticadas.
		/// </summary>
		protected string password;

		/// <summary>
		/// Contiene la instancia del cliente web que se conectará al servidor de Dominus para realizar las ventas.
		/// </summary>
		/// <value>The dominus.</value>
		public IDominusClient DominusClient {
			get;
			// The setter is protected, so a subclass can install its own client before Startup,
			// which then keeps that client instead of creating a WebClient.
			protected set;
		}

		public event AnswerReceviedByIntegrationEventHandler AnswerReceviedByIntegrationEvent;

		public string Name { get; set; }
		public string Response { get; protected set; }

		/// <summary>
		/// Settings sets this when a "Final" key is present, ProcessPackage changes it for several
		/// frame types, and the validation handlers clear it when no record is found.
		/// </summary>
		public bool IsFinal { get; protected set; }

		public bool IsFirst { get; set;}
		/// <summary>
		/// Gets a value indicating whether this <see cref="ZigbeeLib.AlneDex.Versions.Version100"/> ignore answer.
		/// </summary>
		/// <value><c>true</c> if ignore answer; otherwise, <c>false</c>.</value>
		public bool IgnoreAnswer { get; private set; }

		/// <summary>
		/// Name must be set before this call, because every key is read from the section with that
		/// name. Each key is read inside its own try block. A missing section makes the indexer
		/// fail, the catch absorbs it, and the URL falls back to the default while the flags keep
		/// their current values.
		/// </summary>
		public void Settings (ConfigSourceBase config)
		{
			try {
				if (config.Configs[Name].Contains ("Url")) {
					settingsDominusUrl = config.Configs[Name].GetString ("Url");
				} else {
					settingsDominusUrl = "http://gasstation-server.example/web";
				}
			} catch (Exception) {
				settingsDominusUrl = "http://gasstation-server.example/web";
			}
			logger.Info ("Integracion a dominus apunta a {0}", settingsDominusUrl);

			try {
				// Only the presence of the key matters; its value is never read, and the same
				// holds for "Final".
				if (config.Configs[Name].Contains ("First"))
					IsFirst = true;
			} catch (Exception) {

			}

			try {
				if (config.Configs[Name].Contains ("Final"))
					IsFinal = true;
			} catch (Exception) {
			}

			try {
				if (config.Configs [Name].Contains ("Crypto")) {
					// A Crypto value of false disables encryption. If the key is absent, the field
					// keeps its initial false, so encryption stays on.
					settingsDisableCrypto = config.Configs [Name].GetBoolean ("Crypto") == false;
				}
			} catch (Exception) {
			}
			logger.Trace("{0} {1} utilizará cifrado para el envío de tramas", Name, settingsDisableCrypto?"no":"si");
		}

		/// <summary>
		/// Dominus responde de último: no tiene nada que hacer con la respuesta de otra integración.
		/// </summary>
		public void ProcessAnswerFromAnotherIntegration (object sender, string pcc, string frame, string type, string answer)
		{
		}

		/// <summary>
		/// Call this after Settings, so the crypto flag read there reaches the client. IsFirst is
		/// cleared here, which overrides any "First" key read by Settings.
		/// </summary>
		public void Startup ()
		{
			IsFirst = false;
			// The validator is used by the sale and close handlers to reject a frame or to mark it
			// to be ignored before anything is sent.
			validator = new IntegrationDataValidation (Name, logger, true);
			if (DominusClient == null) {
				DominusClient = new WebClient ();
			}
			DominusClient.DisableCrypto = settingsDisableCrypto;
			logger.Debug ("Integracion con {0} iniciada", Name);
		}

		/// <summary>
		/// Envía la trama a Dominus para procesarla de acuerdo a su tipo
		/// </summary>
		/// <returns><c>true</c>, if package was processed, <c>false</c> otherwise.</returns>
		/// <param name="frame">La trama sin PCC</param>
		/// <param name="type">Tipo.</param>
		public virtual bool ProcessPackage (string pcc, string frame, string type = "UK")
		{
			try {
				// Response and IgnoreAnswer are reset first, so values left by the previous frame
				// cannot leak into this one.
				Response = string.Empty;
				IgnoreAnswer = false;

				// For example, "VA" sets IsFinal to true and then calls ProcessValidation, which
				// sets it back to false when the chip has no record. VE, CI, CF and TV leave
				// IsFinal unchanged, while CC clears it.
				switch (type) {
				case "VE":
					return ProcessSale (pcc, frame);

				case "CI": 
					return ProcessCloseHose (pcc, frame);

				case "CF":
					return ProcessCloseEnd (pcc, frame);

				case "VA":
					IsFinal = true;
					return ProcessValidation (pcc, frame);

				case "VI":
					IsFinal = true;
					return ProcessValidationEmployee (pcc, frame);

				case "TV":
					return ProcessQuadatorSale (pcc, frame);

				case "TA":
					IsFinal = true;
					return ProcessQuadatorValidation (pcc, frame);

				// "UK" is the default type. It returns false without contacting the server.
				case "UK":
					logger.Trace ("Se recibio un paquete desconocido en {0}: {1}. Se ignora",Name, frame);
					return false;

				case "CR":
					IsFinal = true;
					return ProcessPanelStatus (pcc, frame);

				case "CC":
					IsFinal = false;
					return ProcessCdgCommand (pcc, frame);

				case "CD":
					IsFinal = true;
					return ProcessCDGStatus (pcc, frame);

				case "VB":
					IsFinal = true;
					return ProcessValidationB (pcc, frame);

				case "IN":
					IsFinal = true;
					return ProcessPanelEvent (pcc, frame);

				default:
					// IgnoreAnswer is set before the throw, so the caller can tell that this frame
					// yields no answer.
					IgnoreAnswer = true;
					throw new IntegrationImplementationException (string.Format ("Paquete desconocido o incompleto en {1}: {0}. Se ignora", frame, Name));
				}

			} catch (ConnectionErrorException e) {
				// Each failure path below swaps in a fresh WebClient carrying the same crypto
				// setting, so the next frame starts with a new connection. The exception then
				// propagates to the caller.
				DominusClient  = new WebClient { DisableCrypto = settingsDisableCrypto };
				throw e;
			} catch (System.Net.WebException e) {
				// WebException is logged and turned into ConnectionErrorException, so callers
				// handle a single exception type for network failures.
				DominusClient  = new WebClient { DisableCrypto = settingsDisableCrypto };
				logger.Trace(e.Message);
				throw new ConnectionErrorException ("Error de conexión Web en Dominus");

			} catch (InconsistentDataException e) {
				// ProcessCloseEnd and ProcessQuadatorSale throw InconsistentDataException when a
				// reply lacks the expected markers.
				DominusClient  = new WebClient { DisableCrypto = settingsDisableCrypto };
				throw e;
			}
		}

		public bool MakeRequest (string request_type, Dictionary<string, string> parameters)
		{
			// Only IgnoreAnswer is reset here. The handlers that contact the server overwrite
			// Response themselves.
			IgnoreAnswer = false;
			switch (request_type) {
			case "receipt_format":
				return RequestReceiptFormat (parameters);

			case "get_printable_sale":
				return RequestPrintableSale (parameters);

			case "auth_user":
				return RequestAuthUser (parameters);

			case "no_data_received":
				return RequestNoDataReceived (parameters);

			case "server_time":
				return RequestServerTime ();

			case "programmed_tasks":
				return RequestProgrammedTasks (parameters);

			case "software_version":
				return RequestSendSoftwareVersion (parameters);

			case "down_suic":
				return RequestDownloadSuic (parameters);

			default:
				throw new IntegrationImplementationException (string.Format ("{0} no soporta peticiones tipo {1}", Name, request_type));

			}
		}


		/// <summary>
		/// Envía la trama de validación a Dominus.
		/// </summary>
		/// <returns><c>true</c>, if validation was processed, <c>false</c> otherwise.</returns>
		/// <param name="pcc">Pcc.</param>
		/// <param name="frame">Frame.</param>
		protected virtual bool ProcessValidation (string pcc, string frame)
		{
			logger.Trace ("Validacion de usuario en " + Name + ": " + settingsDominusUrl + "/gasstation/csvapi/index/?q=" + pcc + frame);

			// The query is pcc and frame joined directly, appended after "?q=".
			Response = DominusClient.Go (settingsDominusUrl + "/gasstation/csvapi/index/?q=", pcc + frame);
				
			if (Response.Length == 0) {
				throw new EmptyIntegrationResponseException ("Datos vacios recibidos de Dominus");
			}

			// The reply must split into at least 14 fields, because fields up to index 13 are read
			// below.
			string [] data = Response.Split (';');
			if (data.Length < 14)
				throw new IncompleteDataException ("Respuesta a la validación incompleta en Dominus");

			// Field 8 equal to "000000" becomes "1000000", an empty field 11 becomes "1", and
			// field 13 is capped at 30 characters.
			if (data [8] == "000000")
				data [8] = "1000000";

			if (data [11] == "")
				data [11] = "1";
			
			if (data [13].Length > 30)
				data [13] = data [13].Substring (0, 30);

			// Rebuilds the answer from fields 1, 3, 4, 5, 13, 11, 8, 12, 9, 6 and 7, each preceded
			// by ';', with a trailing ';'. For fields "f0" to "f13", the result is
			// ";f1;f3;f4;f5;f13;f11;f8;f12;f9;f6;f7;".
			Response = string.Format (";{1};{3};{4};{5};{13};{11};{8};{12};{9};{6};{7};", data);
			logger.Trace (Response);
			// A rebuilt answer longer than 100 characters is cut to its first 95.
			if (Response.Length > 100)
				Response = Response.Substring (0, 95);

			// An empty field 4 means no record was found. IsFinal is cleared and false is
			// returned, but Response already holds the rebuilt answer.
			if (data[4].Length == 0) {
				logger.Warn (string.Format ("No se encontro registro para el chip {2} en Dominus ", data));
				IsFinal = false;
				return false;
			}
			IsFinal = true;
			logger.Info (string.Format ("Se valido exitosamente el chip {2} ({4}, placa {3}) en Dominus ", data));
			return true;
		}

		/// <summary>
		/// Determina si el chip y la clave de empleado del panel de validación modelo C100 son correctos.
		/// </summary>
		/// <returns><c>true</c>, if validation was processed, <c>false</c> otherwise.</returns>
		/// <param name="pcc">Pcc.</param>
		/// <param name="frame">Frame.</param>
		protected virtual bool ProcessValidationEmployee (string pcc, string frame)
		{
			logger.Trace ("Validacion de usuario en " + Name + ": " + settingsDominusUrl + "/gasstation/csvapi/index/?q=" + pcc + frame);

			Response = DominusClient.Go (settingsDominusUrl + "/gasstation/csvapi/index/?q=", pcc + frame);

			if (Response.Length == 0) {
				throw new EmptyIntegrationResponseException ("Respuesta vacia de Dominus. No se continuara con la validacion de empleado");
			}

			// Uses the same field-count and adjustment rules as ProcessValidation.
			string [] data = Response.Split (';');
			if (data.Length < 14)
				throw new IncompleteDataException ("Datos incompletos al validar empleado en Dominus");

			if (data [8] == "000000")
				data [8] = "1000000";

			if (data [11] == "")
				data [11] = "1";
			
			if (data [13].Length > 30)
				data [13] = data [13].Substring (0, 30);
			
			// Only fields 1, 4 and 5 are returned. For fields "f0" to "f13", the answer is
			// ";f1;f4;f5;".
			Response = string.Format (";{1};{4};{5};", data);


			if (Response.Length > 100)
				Response = Response.Substring (0, 95);

			if (data[4].Length == 0) {
				logger.Warn (string.Format ("No se encontro registro para el chip {2} en Dominus ", data));
				IsFinal = false;
				return false;
			}
			// On success IsFinal stays as ProcessPackage set it, which is true for "VI".
			logger.Info (string.Format ("Se valido exitosamente el chip {2} ({4} {5}) en Dominus ", data));
			return true;
		}

		/// <summary>
		/// Envía la trama a Dominus para validar o consultar un cliente por su número de identificación.
		/// </summary>
		/// <returns><c>true</c>, if validation B was processed, <c>false</c> otherwise.</returns>
		/// <param name="pcc">Pcc.</param>
		/// <param name="frame">Frame.</param>
		protected bool ProcessValidationB (string pcc, string frame)
		{
			logger.Trace ("Validacion B de usuario en Dominus: " + settingsDominusUrl + "/gasstation/csvapi/index/?q=" + pcc + frame);
			Response = DominusClient.Go (settingsDominusUrl + "/gasstation/csvapi/index/?q=", pcc + frame);

			if (Response.Length == 0) {
				IsFinal = false;
				throw new EmptyIntegrationResponseException ("Respuesta vacia de Dominus. No se continuara con la validacion");
			}

			// At least four fields are required. Beyond that, the reply is passed back unchanged.
			if (Response.Split (';').Length < 4) {
				throw new IncompleteDataException ("Datos incompletos al validar (B) en Dominus");
			}

			// The marker ";1E0" means refusal. Because the test is "> 0", a match at index 0 is
			// not counted.
			if (Response.IndexOf (";1E0") > 0) {
				logger.Warn ("Venta no autorizada o chip inexistente en Dominus");
				IsFinal = false;
				return false;
			}

			logger.Info ("Se encontró el usuario en Dominus");
			logger.Trace (Response);
			return true;
		}

		/// <summary>
		/// Notifica a Dominus una venta registrada a cliente de credito.
		/// </summary>
		/// <returns><c>true</c>, if sale was processed, <c>false</c> otherwise.</returns>
		/// <param name="pcc">Pcc.</param>
		/// <param name="frame">Frame.</param>
		protected bool ProcessSale (string pcc, string frame)
		{
			// Every '&' and '|' in the frame becomes a space before the frame is validated and
			// sent.
			frame = frame.Replace ("&", " ").Replace ("|", " ");
			// A rejected frame returns false with the validator's message. A frame the validator
			// marks to ignore returns true without contacting the server.
			if (!validator.ValidateSale (frame)) {
				Response = validator.Response;
				return false;
			}
			if (validator.Ignore) {
				Response = validator.Response;
				return true;
			}

			logger.Trace ("Procesando una venta en {0}: {1}", Name, (settingsDominusUrl + "/gasstation/csvapi/index/?q=" + pcc + frame));

			Response = DominusClient.Go (settingsDominusUrl + "/gasstation/csvapi/index/?q=", pcc + frame);

			// Quitando el PCC ya que se le debe adicionar en el catch en caso de transacciones fallidas.
            Response = Response.Replace(pcc, "");

			if (Response.Length == 0) {
				throw new EmptyIntegrationResponseException ("Respuesta vacia de Dominus. No se continuara con la validacion");
			}

			if (Response.Split (';').Length < 2) {
				throw new IncompleteDataException ("Datos incompletos al validar (B) en Dominus");
			}

			// After the pcc is removed, index 1 is the status, index 2 the receipt and index 3 the
			// error code. For example, with pcc "P1", the reply "P1;ACK0;R55" becomes ";ACK0;R55"
			// and is accepted.
			string[] response = Response.Split (';');
			// ACK --> Se registró la venta
			// NACK --> No se registró la venta
			if (response [1] == "ACK0") {
				logger.Info("Se registro la venta con recibo {0} en Dominus exitosamente", response[2]);
				return true;
			}

			//Identificar errores
			switch (response [3]) {
			case "01":
				logger.Error ("Error en Dominus: Datos incompletos (01) para la venta {0}", response [2]);
				break;
			case "02":
				logger.Warn ("Venta repetida (02) en {0} para el recibo {1}", Name, response [2]);
				break;

			case "03":
				logger.Warn ("Datos inconsistentes (03) en {0} para el recibo {1}", Name, response [2]);
				break;

			default:
				logger.Error ("Error desconocido al procesar la venta {0} en Dominus", response [2]);
				break;
			}
			return false;
		}

		/// <summary>
		/// Guarda el cierre parcial de una manguera hasta recibir el cierre final.
		/// </summary>
		/// <returns><c>true</c>, if close hose was processed, <c>false</c> otherwise.</returns>
		/// <param name="pcc">Pcc.</param>
		/// <param name="frame">Frame.</param>
		protected bool ProcessCloseHose (string pcc, string frame)
		{
			string [] data = frame.Split (';');

			// The list for this pcc is created before validation, so it exists even when the frame
			// is rejected.
			if (!_close_hoses.ContainsKey(pcc))
				_close_hoses.Add (pcc, new List<string>());


			if (!validator.ValidateCloseHose (pcc, frame)) {
				Response = validator.Response;
				return false;
			}
			if (validator.Ignore) {
				Response = validator.Response;
				return true;
			}
			// Fields 4 to 10 of the frame are stored as one piece until the final close arrives.
			// Nothing is sent to the server here.
			string hoseClose = string.Format ("{4};{5};{6};{7};{8};{9};{10}", data);
			_close_hoses[pcc].Add (hoseClose);

			// The frame is acknowledged locally, echoing field 11.
			Response = ";CI;ACK0;" + data[11];

			logger.Trace ("Trama de {0} de cierre de mangeura guardada en {1}", hoseClose, Name);
			logger.Info ("Cierre parcial en {0} para la manguera {1} cara {2}. Esperando cirre final en {3}", pcc, data [5], data [4], Name);
			return true;

		}
		protected bool ProcessCloseEnd (string pcc, string frame)
		{
			// On rejection or on any exception, the stored pieces for this pcc are discarded, so
			// the next close cycle starts empty.
			try {
				if (!validator.ValidateCloseEnd (pcc, frame)) {
					_close_hoses.Remove (pcc);
					Response = validator.Response;
					return false;
				}
			} catch (Exception e) {
				_close_hoses.Remove (pcc);
				throw e;
			}
			if (validator.Ignore) {
				Response = validator.Response;
				return true;
			}
			logger.Trace (frame);

			// Here pcc and frame are split together, so the field indexes count the pcc as part of
			// field 0, unlike in ProcessCloseHose.
			string[] data = (pcc + frame).Split (';');

			// Builds "pcc;CI;f2;f3;f6;f5;", then the stored pieces joined by ';', then ";f4", then
			// ";CE;" or ";NE;" depending on validator.ContainsErrors, then "f9;". With stored
			// pieces "a;b" and "c;d" and no errors, the tail reads "f5;a;b;c;d;f4;NE;f9;".
			string closeEndFrame = string.Format (pcc + ";CI;{2};{3};{6};{5};"
				, data);
			// This expects ProcessCloseHose to have created the list for this pcc; otherwise the
			// lookup throws KeyNotFoundException.
			closeEndFrame += string.Join (";", _close_hoses [pcc].ToArray ());
			closeEndFrame += ";" + data[4];
			closeEndFrame += validator.ContainsErrors?";CE;":";NE;";
			closeEndFrame += data[9]+";";
			// The pieces are removed before sending, so a failed send does not keep them for the
			// next close.
			_close_hoses.Remove (pcc);
			logger.Trace("Cierre final: "+ settingsDominusUrl + "/gasstation/csvapi/index/?q=" + closeEndFrame);
			Response = DominusClient.Go (settingsDominusUrl + "/gasstation/csvapi/index/?q=", closeEndFrame);

			if (Response.Length == 0) {
				throw new EmptyIntegrationResponseException ("El servidor regreso una respuesta vacia. No se puede determinar si el cierre final subio");
			} else if (Response.IndexOf (";ACK") == -1 && Response.IndexOf (";NACK") == -1) {
				logger.Trace(Response);
				throw new InconsistentDataException ("Error al enviar el cierre. El servidor Dominus lo rechazó");
			}

			// Quitando el PCC ya que se le debe adicionar en el catch en caso de transacciones fallidas.
			Response = Response.Replace(pcc, "");

			// Only NACK with code 02, a repeated close, is treated as a failure at this point.
			if (Response.IndexOf ("NACK;02") > 0) {
				logger.Error ("Cierre repetido en " + Name);
				return false;
			}

			logger.Info ("Exito al procesar en Dominus el cierre final para " + pcc);
			return true;
		}

		protected bool ProcessPanelStatus (string pcc, string frame)
		{
			// The send runs on a new thread, and the method returns true at once with IgnoreAnswer
			// set, so the caller does not wait. Response is written later by that thread.
			Thread t = new Thread (() => {
				// The throttle key is the pcc plus the frame's first seven characters, so the
				// frame needs at least seven characters.
				string panel_status_key = pcc + frame.Substring(0, 7);

				// The lock guards the dictionary shared by threads from successive calls. A new
				// key is recorded and sent. A key sent less than an hour ago is skipped: sent at
				// minute 0, a status at minute 40 is dropped and one at minute 65 goes out. The
				// time is stored before sending, so a failed send still blocks for an hour.
				lock (last_sent_status) {
					if (!last_sent_status.ContainsKey(panel_status_key)) {
						last_sent_status.Add (panel_status_key, DateTime.Now);
					} else if (DateTime.Now.Subtract (last_sent_status[panel_status_key]).TotalHours < 1) {
						return;
					} else {
						last_sent_status[panel_status_key] = DateTime.Now;
					}
				}

				logger.Trace ("Enviando estado del panel {0} a {1}: {2}",pcc , Name,settingsDominusUrl + "/gasstation/csvapi/index/?q=" + pcc + frame);
				Response = string.Empty;
				// Errors are logged and not rethrown, because nothing waits for this thread.
				try{
					Response = DominusClient.Go (settingsDominusUrl + "/gasstation/csvapi/index/?q=", pcc + frame);
				}
				catch(Exception e)
				{
					logger.Trace("Ocurrio un error al enviar el estado del panel al servidor: {0}",e.Message);
				}
			});

			t.Start ();
			IgnoreAnswer = true;
			return true;
		}

		protected bool ProcessCdgCommand (string pcc, string frame)
		{
			logger.Trace("Notificando en {0} inactividad por largo periodo de tiempo. {1}",Name,(settingsDominusUrl + "/gasstation/csvapi/index/?q=" + pcc + frame));
			// Exceptions from Go propagate to ProcessPackage. The reply is stored, but
			// IgnoreAnswer marks it as not to be answered.
			Response = DominusClient.Go (settingsDominusUrl + "/gasstation/csvapi/index/?q=", pcc + frame);
			IgnoreAnswer = true;
			return true;
		}

		protected bool ProcessCDGStatus (string pcc, string frame)
		{
			// IgnoreAnswer is set first, so throttled calls are marked too.
			IgnoreAnswer = true;
			// Sends at most once every four hours. lastCdgStatus starts at a fixed past moment, so
			// the first call always sends.
			if ((DateTime.Now - lastCdgStatus).TotalHours < 4) {
				return true;
			}

			logger.Trace ("Notificando en {0} información del CDG. {1}", Name, settingsDominusUrl + "/gasstation/csvapi/index/?q=" + pcc + frame);
			string response = string.Empty;
			try {
				response = DominusClient.Go (settingsDominusUrl + "/gasstation/csvapi/index/?q=", pcc + frame);
			} catch (Exception) {
				logger.Trace ("Ocurrio un error enviando datos del CDG a dominus");
			}
			Response = response;
			// The timestamp advances even when the send failed, so a failure also waits four
			// hours.
			lastCdgStatus = DateTime.Now;
			logger.Info ("Actualizada la información de CDG en {0}", Name);
			return true;
		}

		protected bool ProcessPanelEvent (string pcc, string frame)
		{
			logger.Trace("Notificando evento del {0} en {1}: {2}",pcc, Name, settingsDominusUrl + "/gasstation/csvapi/index/?q=" + pcc + frame);
			Response = string.Empty;
			// A failed send is only logged, which leaves Response empty.
			try{
				Response = DominusClient.Go (settingsDominusUrl + "/gasstation/csvapi/index/?q=", pcc + frame);
			}
			catch(Exception)
			{
				logger.Trace("Ocurrio un error notificando evento del panel a Dominus");
			}
			// Every "pcc;" in the reply becomes ";". For example, with pcc "P1", the reply
			// "P1;ACK" becomes ";ACK".
			Response = Response.Replace(pcc+";",";");
			logger.Info ("Actualizada la información de CDG en {0}", Name);
			return true;
		}


		protected bool ProcessQuadatorSale(string pcc, string frame) {

			logger.Trace ("Procesando venta quadator en {0}: {1}", Name, (settingsDominusUrl + "/gasstation/csvapi/index/?q=" + pcc + frame));

			// Consumiendo servicio.
			Response = DominusClient.Go (settingsDominusUrl + "/gasstation/csvapi/index/?q=", pcc + frame);

			if (Response.Length == 0) {
				throw new EmptyIntegrationResponseException ("No se recibó respuesta de Dominus al enviar venta tipo Quadator");
			} else if (Response.IndexOf ("ACK") == -1) {
				throw new InconsistentDataException ("Respuesta inconsistente de Dominus al reigstrar venta tipo Quadator");
			}

			// The first six characters are dropped before splitting. After that, index 1 is the
			// status, index 2 the receipt and index 3 the error code, read as in ProcessSale.
			Response = Response.Substring (6);

			string [] response = Response.Split (';');
			if (response.Length < 3) {
				throw new IncompleteDataException ("Se recibó respuesta incompleta de Dominus al registrar venta de Quadator");
			}

			// ACK --> Se registró la venta
			// NACK --> No se registró la venta
			if (response [1] == "ACK0") {
				logger.Info ("Se registro la venta tipo Quadator con recibo {0} en Dominus exitosamente", response [2]);
				return true;
			}

			//Identificar errores
			switch (response [3]) {
			case "01":
				logger.Error ("Error en Dominus: Datos incompletos para la venta {0}", response [2]);
				break;
			case "02":
				logger.Warn ("Venta repetida en {0} para el recibo {1}", Name, response [2]);
				break;

			case "03":
				logger.Warn ("Datos inconsistentes en {0} para el recibo {1}", Name, response [2]);
				break;

			default:
				logger.Error ("Error desconocido al procesar la venta {0} en Dominus", response [2]);
				break;
			}
			return false;
		}

		protected bool ProcessQuadatorValidation(string pcc, string frame) {

			logger.Trace ("Validacion de usuario Quadator: " + settingsDominusUrl + "/gasstation/csvapi/index/?q=" + pcc + frame);

			Response = DominusClient.Go (settingsDominusUrl + "/gasstation/csvapi/index/?q=", pcc + frame);

			if (Response.Length == 0) {
				throw new EmptyIntegrationResponseException ("No se recibó respuesta de Dominus al validar cliente Quadator en Dominus");
			}

			// The first six characters are dropped, and at least ten fields must remain. The
			// content of the reply is not checked further.
			Response = Response.Substring (6);

			string [] response = Response.Split (';');
			if (response.Length < 10) {
				throw new IncompleteDataException ("Se recibó respuesta incompleta de Dominus al validar cliente Quadator");
			}

			logger.Trace("Exito al validar cliente quadator. Se recibió: " + Response);

			return true;

		}

		protected bool RequestReceiptFormat(Dictionary<string, string> parameters)
		{
			// Every missing key adds its own text to one message, so a request missing both pcc
			// and password reports both.
			string validation_message = string.Empty;
			if (!parameters.ContainsKey ("type"))
				validation_message += "No se especifico tipo. ";

			if (!parameters.ContainsKey ("pcc"))
				validation_message += "No se especifico pcc. ";

			if (!parameters.ContainsKey ("username"))
				validation_message += "Se requere nombre de usuario. ";

			if (!parameters.ContainsKey ("password"))
				validation_message += "Se requere de contraseña. ";

			if (validation_message.Length > 0) {
				throw new InconsistentDataException (string.Format ("No se pudo descargar el formato de recibo de {0}. {1}", Name, validation_message));
			}
			// An explicit "url" key takes precedence and is fetched with an empty query. The four
			// required keys are still checked first.
			if (parameters.ContainsKey ("url")) {
				logger.Trace ("Descargando formato de " + parameters["url"]);
				Response = DominusClient.Go (parameters["url"],"");
			} else {
				// The password is hashed with Crypto.HashPassword before sending, and the logged
				// query shows "****" in its place.
				string query = string.Format ("{0};FR;{1};{2};{3}",
					parameters ["pcc"],
					parameters ["type"],
					parameters ["username"],
					Crypto.HashPassword (parameters ["password"])
				);
				logger.Trace ("Descargando formato de " + settingsDominusUrl + "/gasstation/csvapi/index?q=" + string.Format ("{0};FR;{1};{2};****", parameters ["pcc"], parameters ["type"], parameters ["username"]));
				Response = DominusClient.Go (settingsDominusUrl + "/gasstation/csvapi/index?q=", query);
			}

			if (Response.Length == 0) {
				throw new EmptyIntegrationResponseException ("Se recibió una respuesta vacía de Dominus al solicitar el formato de recibo/factura");
			}

			string [] data = Response.Split (';');
			// A NACK in field 1 replaces Response with a message built from field 2.
			if (data [1] == "NACK") {
				logger.Error ("Se recibio {0} del servidor de {1}", data [2], Name);
				Response = string.Format ("Se recibio {0} del servidor de {1}", data[2], Name);
				return false;
			}

			logger.Info("Se descargo el recibo {0} en {1}", parameters["type"], Name);
			// Field 2 is the format itself. Its literal backslash-n sequences become the
			// platform's newline.
			Response = data [2].Replace (@"\n", Environment.NewLine);

			return true;
		}

		protected bool RequestPrintableSale(Dictionary<string, string> parameters)
		{
			string validation_message = string.Empty;
			if (!parameters.ContainsKey ("username"))
				validation_message += "No se especifico nombre de usuario. ";

			if (!parameters.ContainsKey ("password"))
				validation_message += "No se especifico contraseña. ";

			if (!parameters.ContainsKey ("sale"))
				validation_message += "No se especifico codigo de la venta. ";

			if (validation_message.Length > 0) {
				throw new InconsistentDataException (string.Format ("Error al descargar datos de la venta de {0}. {1}", Name, validation_message));
			}

			logger.Trace ("Buscando venta para imprimr: " + (settingsDominusUrl + "/gasstation/csvapi/index/?q=PCC000;IV;" + parameters ["username"] + ";****;" + parameters ["sale"]));
			// The query always uses the fixed prefix PCC000, whatever the station.
			Response = DominusClient.Go (settingsDominusUrl + "/gasstation/csvapi/index/?q=",
				"PCC000;IV;" + parameters ["username"] + ";" + Crypto.HashPassword (parameters ["password"]) + ";" + parameters ["sale"]
			);

			if (Response.Length == 0) {
				throw new EmptyIntegrationResponseException ("Se recibió una respuesta vacía del servidor al solicitar la venta a Dominus");
			}

			// Codes 01 and 02 are checked before the generic NACK, so they keep their specific
			// messages. A reply containing no "NACK" after index 0 counts as success, and Response
			// keeps it raw.
			if (Response.IndexOf ("NACK;01") > 0) {
				Response = "Usuario o Clave invalidos";
				logger.Error ("Error al intentar imprimir: " + Response);
				return false;
			} else if (Response.IndexOf ("NACK;02") > 0) {
				Response = "Numero de venta invalida";
				logger.Error ("Error al intentar imprimir: " + Response);
				return false;
			} else if (Response.IndexOf ("NACK") > 0) {
				Response = "Error desconocido";
				logger.Error ("Error al intentar imprimir: " + Response);
				return false;
			}

			logger.Trace ("Exito al buscar una venta en {0} para su reimpresion ", Name);
			return true;
		}

		public string Username {
			get;
			protected set;
		}

		/// <summary>
		/// Solicitud de autenticacion del usuario ingresado en la estación y para el cual se le pedira la contraseña.
		/// La respuesta a esta autenticación es parcial: te regresa unos pocos datos del supervisor.
		/// </summary>
		/// <returns><c>true</c>, if auth user was requested, <c>false</c> otherwise.</returns>
		/// <param name="parameters">Parameters.</param>
		protected bool RequestAuthUser(Dictionary<string, string> parameters)
		{
			// Validando.
			string validation_message = "";

			// Missing credentials produce a warning and false instead of an exception.
			if (!parameters.ContainsKey ("username"))
				validation_message += "No se especifico nombre de usuario. ";

			if (!parameters.ContainsKey ("password"))
				validation_message += "No se especifico nombre de contraseña. ";

			if (validation_message.Length > 0) {
				logger.Warn (validation_message);
				return false;
			}

			// Autenticando.
			logger.Trace ("Autenticacion de usuario: " + settingsDominusUrl + "/gasstation/csvapi/index/?q=PCC000;AU;3B" + parameters ["username"] + ";3C****;");
			Dictionary<string,string> authResult = new Dictionary<string, string> ();

			Response = DominusClient.Go (settingsDominusUrl + "/gasstation/csvapi/index/?q=",
				"PCC000;AU;3B" + parameters ["username"] + ";3C" + Crypto.HashPassword (parameters ["password"]) + ";"
			);

			if (Response.Length == 0) {
				throw new EmptyIntegrationResponseException ("Se recibió una respuesta vacía al intentar autenticar el usuario " + parameters["username"]);
			}

			// The first two characters of each field are its tag and the rest is its value, so
			// "01NACK" maps tag 01 to "NACK". Fields shorter than two characters are skipped, and
			// only five tags are kept. A kept tag that appears twice makes Add throw
			// ArgumentException.
			foreach (string tag in Response.Split(';')) {
				if (tag.Length < 2)
					continue;
				switch (tag.Substring (0, 2)) {
				case "3B":
				case "3D":
				case "3E":
				case "01":
				case "07":
					authResult.Add (tag.Substring (0, 2), tag.Substring (2));
					break;
				}
			}

			// Failure requires tag 01 to be present with the value NACK, so a reply without tag 01
			// counts as success.
			if (authResult.ContainsKey ("01") && authResult ["01"] == "NACK") {
				logger.Error ("Error al intentar autenticar el usuario en " + Name + ": " + authResult ["07"]);
				return false;
			}

			logger.Trace ("Exito al autenticar un usuario en " + Username + " en Dominus");
			return true;
		}

		protected bool RequestNoDataReceived(Dictionary<string, string> parameters)
		{
			string parameters_message = string.Empty;
			// Every entry except "pcc" is appended as key, value and ';'. For example, pcc "P1"
			// with entries A=x and B=y gives "P1;CC;Ax;By;". A missing "pcc" key makes the lookup
			// below throw KeyNotFoundException.
			foreach (KeyValuePair<string, string> p in parameters) {
				if (p.Key == "pcc") continue;	
				parameters_message += p.Key + p.Value + ";";
			}
			logger.Trace ("Reportando inactividad en estacion: " + settingsDominusUrl + "/gasstation/csvapi/index/?q=" + parameters ["pcc"] + ";CC;" + parameters_message);
			Response = DominusClient.Go (settingsDominusUrl + "/gasstation/csvapi/index/?q=",
				parameters ["pcc"] + ";CC;" + parameters_message);

			IgnoreAnswer = true;
			return true;
		}

		protected bool RequestProgrammedTasks (Dictionary<string, string> parameters)
		{
			string parameters_message = string.Empty;
			if (!parameters.ContainsKey ("pccs")) {
				parameters_message += "No se especificaron pccs. ";
			}
			if (parameters_message.Length > 0) {
				logger.Warn (parameters_message);
				return false;
			}

			// "pccs" is a ';'-separated list, and its first entry leads the query. For example,
			// "P1;P2" gives "P1;TK;P1;P2".
			string [] pccs = parameters ["pccs"].Split (';');
			logger.Debug ("Buscando tareas programadas en el servidor: " + settingsDominusUrl + "/gasstation/csvapi/index/?q="+pccs[0]+";TK;" + parameters["pccs"]);
			Response = DominusClient.Go (settingsDominusUrl + "/gasstation/csvapi/index/?q=",
				pccs[0]+";TK;" + parameters["pccs"]
			);

			// An empty reply means no pending tasks. The method returns false with IgnoreAnswer
			// set instead of throwing.
			if (Response.Length == 0) {
				IgnoreAnswer = true;
				logger.Trace ("No se encontraron tareas pendientes para los PCCs de esta estación");
				return false;
			}
			logger.Info ("Se encontraron tareas pendientes en {0}",Name);
			return true;
		}

		protected bool RequestServerTime ()
		{
			logger.Trace ("Consultando hora en el servidor de Dominus: " + settingsDominusUrl + "/gasstation/csvapi/index/?q=PCC000;TT;");

			Response = DominusClient.Go (settingsDominusUrl + "/gasstation/csvapi/index/?q=", "PCC000;TT;");

			if (Response.Length == 0) {
				throw new EmptyIntegrationResponseException ("Respuesta vacía en Dominus al solicitar la hora");
			} else if (Response.Length != 14) {
				throw new InconsistentDataException ("Fecha con formato erroneo recibida en Dominus: " + Response);
			}

			int anio = Convert.ToInt32 (Response.Substring (0, 4));
			int mes = Convert.ToInt32 (Response.Substring (4, 2));
			int dia = Convert.ToInt32 (Response.Substring (6, 2));
			int hora = Convert.ToInt32 (Response.Substring (8, 2));
			int minutos = Convert.ToInt32 (Response.Substring (10, 2));
			int segundos = Convert.ToInt32 (Response.Substring (12, 2));

			// The result is discarded. This call only throws when the parts do not form a
			// parseable date and time, such as month 13.
			Convert.ToDateTime (anio + "-" + mes + "-" + dia + " " + hora + ":" + minutos + ":" + segundos);
			// Years outside 2013 to 2079 are rejected. On success, Response keeps the raw
			// 14-character string for the caller.
			if (anio < 2013 || anio > 2079) {
				throw new InconsistentDataException ("Se encontraron Inconsistencias en la hora consultada en el servidor de Dominus: " + Response);
			}
			logger.Trace ("Se programará la hora descargada de Dominus: {0}", Response);
			return true;
		}

		protected bool RequestSendSoftwareVersion(Dictionary<string, string> parameters)
		{ 
			string parameters_message = string.Empty;
			// Builds its query the same way as RequestNoDataReceived, with "SV" as the type, so it
			// also requires a "pcc" key.
			foreach (KeyValuePair<string, string> p in parameters) {
				if (p.Key == "pcc") continue;
				parameters_message += p.Key + p.Value + ";";
			}
			logger.Trace ("Enviando información de versión del servicio {0}:", settingsDominusUrl + "/gasstation/csvapi/index/?q=" + parameters ["pcc"] + ";SV;" + parameters_message);
			Response = DominusClient.Go (settingsDominusUrl + "/gasstation/csvapi/index/?q=",
				parameters ["pcc"] + ";SV;" + parameters_message);

			IgnoreAnswer = true;
			return true;
		}

		private bool RequestDownloadSuic (Dictionary<string, string> parameters)
		{
			return true;
		}

	}
}
