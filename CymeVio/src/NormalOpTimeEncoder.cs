using System;

namespace CymeVio
{
	/// <summary>
	/// Summary description for NormalOpTimeEncoder.
	/// </summary>
	public class NormalOpTimeEncoder
	{
		private string[] _Days;

		public NormalOpTimeEncoder(string strEncodedNOT)
		{
			GfiLogging.GFILog.LogInfo("String is: {0}", strEncodedNOT);
			_Days = strEncodedNOT.Split(",".ToCharArray());
			if (_Days.Length < 7)
			{
				_Days = new string[7];
				for (int i = 0; i < 7; i++)
					_Days[i] = "0x0";
			}
		}
		public override string ToString()
		{
			System.Text.StringBuilder builder = new System.Text.StringBuilder();
			for (int iDay = 0; iDay < 7; iDay++)
			{
				builder.Append(_Days[iDay] + ",");
			}
			return builder.ToString();
		}

		public bool this[int day, int hour]
		{
			get
			{
				int scalar = Convert.ToInt32(_Days[day], 16);//convert from hex string to integer scalar.
				return GetBit(scalar, hour);
			}
			set 
			{
				int scalar = Convert.ToInt32(_Days[day], 16);//convert from hex string to integer scalar.
				_Days[day] = Convert.ToString(SetBit(scalar, hour, value), 16);//convert back to hex string
			}
		}

		public bool GetIsInTimeSelection(int day, int hour)
		{
			int scalar = Convert.ToInt32(_Days[day], 16);//convert from hex string to integer scalar.
			return GetBit(scalar, hour);
		}
		public void SetIsInTimeSelection(int day, int hour, bool value)
		{
			int scalar = Convert.ToInt32(_Days[day], 16);//convert from hex string to integer scalar.
			_Days[day] = Convert.ToString(SetBit(scalar, hour, value), 16);//convert back to hex string
		}

		private int SetBit(int number, int bitPos, bool selection)
		{
			int maskBit = 1 << bitPos;
			if (selection == true)
				return number | maskBit;
			else
				return number & (~maskBit);
		}
		private bool GetBit(int number, int bitPos)
		{
			int maskBit = 1 << bitPos;
			return !((maskBit & number) == 0);  
		}

	}
}
