using System;

namespace ZigbeeLib.AlneDex.Versions
{
	/// <summary>
	/// Cliente que envía las consultas al servidor de Dominus.
	/// </summary>
	public interface IDominusClient
	{
		/// <summary>
		/// Envía la consulta a la url y regresa el cuerpo de la respuesta.
		/// </summary>
		string Go (string url, string query);

		bool DisableCrypto { get; set; }
	}
}
