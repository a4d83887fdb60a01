/*
 * Encrypts and decrypts strings through a RijndaelEnhanced instance built from SysID and
 * InitVector. Both methods return null instead of throwing when the call fails.
 */
using System;
using System.Diagnostics;

namespace LibDcAgent
{
	internal class Crypt_help
	{
		public static string SysID
		{
			get { return "KEYPART001" + SysID2; }
		}
		public static string SysID2
		{
			get { return  "KEY_PART_2_PLACEHOLDER"; }
		}
		public static string InitVector
		{
			get { return  "IV_PLACEHOLDER16"; }
		}
		private RijndaelEnhanced _rijndaelKey;

		private RijndaelEnhanced RijndaelKey
		{
			get	
			{ 
				// Created on first use and reused by later calls.
				if (_rijndaelKey == null)
					_rijndaelKey = new RijndaelEnhanced(LibDcAgent.Crypt_help.SysID, LibDcAgent.Crypt_help.InitVector);
				return _rijndaelKey;
			}
		}

		public string Encrypt(string plainText)
		{
			try
			{
				return RijndaelKey.Encrypt(plainText);
			}
			catch(Exception e)
			{
				Debug.WriteLine("Exception caught in Crypt_help.Encrypt: {0}", e.ToString());
				// Clearing the cached instance makes the next access build a fresh one, while
				// Decrypt keeps it after a failure.
				_rijndaelKey = null;
				return null;
			}

		}

		public string Decrypt(string cipherText)
		{
			try
			{
				return RijndaelKey.Decrypt(cipherText);
			}		
			catch(Exception e)
			{
				Debug.WriteLine("Exception caught in Crypt_help.Decrypt: {0}", e.ToString());
				return null;
			}
		}
	}
}
