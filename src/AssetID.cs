/*
 * 128-bit asset identifier stored as four uint words, with v3 the most significant. It round-trips
 * through a 32-character hex string of eight digits per word, v3 first. It compares word by word
 * from v3 down, so sorted maps order IDs as their hex strings would sort. Hashing and equality use
 * all four words.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace SoftReferenceableAssets
{
	[System.Serializable]
	public struct AssetID : System.IComparable<AssetID>, System.IEquatable<AssetID>
	{
		[SerializeField] public uint v3; // most significant
		[SerializeField] public uint v2;
		[SerializeField] public uint v1;
		[SerializeField] public uint v0; // least significant

		private const int c_ByteCount = 16;
		private const int c_VariableCount = 4;
		private const int c_CharactersTotal = 32;
		private const int c_CharactersPerVariable = 8;
		private const int c_HexBase = 16;

		public AssetID(uint v3, uint v2, uint v1, uint v0)
		{
			this.v3 = v3;
			this.v2 = v2;
			this.v1 = v1;
			this.v0 = v0;
		}

		/// <summary>
		/// An all-zero ID counts as invalid.
		/// </summary>
		public bool IsValid => v0 != 0 || v1 != 0 || v2 != 0 || v3 != 0;

		public override string ToString()
		{
			// Each word is zero-padded to eight lowercase hex digits, so v3 = 0x1A starts the
			// string with "0000001a".
			return Convert.ToString(v3, c_HexBase).PadLeft(c_CharactersPerVariable, '0')
					+ Convert.ToString(v2, c_HexBase).PadLeft(c_CharactersPerVariable, '0')
					+ Convert.ToString(v1, c_HexBase).PadLeft(c_CharactersPerVariable, '0')
					+ Convert.ToString(v0, c_HexBase).PadLeft(c_CharactersPerVariable, '0');
		}

		public static bool TryParse(string guidAsHex, out AssetID result)
		{
			if (!TryParse(guidAsHex, out uint[] asArray))
			{
				result = default;
				return false;
			}

			result = new AssetID(asArray[3], asArray[2], asArray[1], asArray[0]);
			return true;
		}

		private static bool TryParse(string guidAsHex, out uint[] result)
		{
			guidAsHex = guidAsHex.Trim();
			// The length is checked after trimming, so surrounding whitespace is allowed but any
			// other length fails.
			if (guidAsHex.Length != c_CharactersTotal)
			{
				result = null;
				return false;
			}

			result = new uint[c_VariableCount];
			for (int i = 0; i < result.Length; i++)
			{
				// Slices are taken from the end: i = 0 reads the last eight characters into
				// result[0], which becomes v0, and index 3 holds the first eight, which become v3.
				if (!uint.TryParse(guidAsHex.Substring(guidAsHex.Length - (c_CharactersPerVariable * (i + 1)), c_CharactersPerVariable), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out result[i]))
				{
					result = null;
					return false;
				}
			}

			return true;
		}

		private static void ParseFromHex(string guidAsHex, out uint v3, out uint v2, out uint v1, out uint v0)
		{
			if (!TryParse(guidAsHex, out uint[] asArray))
			{
				v0 = 0;
				v1 = 0;
				v2 = 0;
				v3 = 0;
				Debug.LogError($"Failed to parse GUID as hex! String is {guidAsHex.Length} characters but should be exactly {c_CharactersTotal}");
				return;
			}

			v0 = asArray[0];
			v1 = asArray[1];
			v2 = asArray[2];
			v3 = asArray[3];
		}

		public int CompareTo(AssetID other)
		{
			int a = v3.CompareTo(other.v3);
			if (a != 0)
			{
				return a;
			}

			a = v2.CompareTo(other.v2);
			if (a != 0)
			{
				return a;
			}

			a = v1.CompareTo(other.v1);
			if (a != 0)
			{
				return a;
			}

			return v0.CompareTo(other.v0);
		}

		public override int GetHashCode()
		{
			return System.HashCode.Combine(v3, v2, v1, v0);
		}

		public bool Equals(AssetID other)
		{
			return v3 == other.v3 && 
				v2 == other.v2 && 
				v1 == other.v1 && 
				v0 == other.v0;
		}

		public override bool Equals(object obj)
		{
			// Requires the exact type, so only a boxed AssetID can compare equal.
			return obj != null 
				   && obj.GetType() == typeof(AssetID) 
				   && Equals((AssetID) obj);
		}

		public static bool operator ==(AssetID left, AssetID right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(AssetID left, AssetID right)
		{
			return !(left == right);
		}
	}
}
