using System;
using System.Security.Cryptography;
using System.Text;

namespace ZigbeeLib.AlneDex.Versions
{
	public static class Crypto
	{
		/// <summary>
		/// MD5 de la clave en hexadecimal y minúsculas, como la guarda Dominus.
		/// </summary>
		public static string HashPassword (string password)
		{
			return Convert.ToHexString (MD5.HashData (Encoding.UTF8.GetBytes (password))).ToLowerInvariant ();
		}
	}
}
