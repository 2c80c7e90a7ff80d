using System;
using System.Text;

namespace ZigbeeLib.AlneDex.Versions
{
	/// <summary>
	/// Cliente web de Dominus: la consulta viaja en Base64 salvo que el cifrado esté desactivado.
	/// </summary>
	public class WebClient : IDominusClient
	{
		public bool DisableCrypto { get; set; }

		public string Go (string url, string query)
		{
			string q = DisableCrypto ? query : Convert.ToBase64String (Encoding.UTF8.GetBytes (query));
			using (System.Net.WebClient client = new System.Net.WebClient ()) {
				client.Encoding = Encoding.UTF8;
				// Base64 text can contain '+', '/' and '=', so it is escaped too; url must end
				// right where the value starts.
				return client.DownloadString (url + Uri.EscapeDataString (q));
			}
		}
	}
}
