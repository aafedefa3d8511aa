using System;
using System.Globalization;
using System.IO;
using System.Linq;
namespace CPCALib
{
	/// <summary>
	/// Packs one of three states into 32 bits. An absolute date uses year in bits 20-31 (1..4095),
	/// month in bits 16-19, day in bits 11-15 and weekday in bits 8-10. A relative date sets only
	/// the day bits (0..31). Unknown is all ones.
	/// </summary>
	public class Date
	{

		/// <summary>
		/// Stored in a long so the all-ones marker stays positive.
		/// </summary>
		private long date = 0xffffffff;

		public Date()
		{

		}

		public object Clone()
		{
			return this.MemberwiseClone();
		}

		/// <summary>
		/// Sets today's date to unknown. (unknown)
		/// </summary>
		public void setUnknown()
		{
			date = 0xffffffff;
		}


		/// <summary>
		/// Decision of today's date in whether it is made unknown. (unknown)
		/// </summary>
		/// <returns>
		/// The processing result where it is true when today's date is unknown. 
		/// false when it is known or relatively.
		/// </returns>
		public bool isUnknown()
		{
			// -1 is also treated as unknown, so a sign-extended 32-bit marker is recognised too.
			return date == 0xffffffff || date == -1;
		}

		/// <summary>
		/// Date year of today is acquired.
		/// </summary>
		/// <returns>Date year</returns>
		public int getYear()
		{
			if (isUnknown() == false && isRelatively() == false)
			{
				// For 2024-03-15, date holds (2024 << 20) | (3 << 16) | (15 << 11) | (weekday <<
				// 8), and this returns 2024.
				return (int)((date & 0xfff00000) >> 20);
			}
			else
			{
				// Unlike the other getters, which return 0, this one throws for unknown or
				// relative dates.
				throw new Exception("NullPointer");
			}
		}

		/// <summary>
		/// Month datum of today is acquired.
		/// </summary>
		/// <returns>Month of today</returns>
		public int getMonth()
		{
			if (!isUnknown() && !isRelatively())
			{
				return (int)(date & 0xf0000) >> 16;
			}
			else
			{
				return 0;
			}
		}

		/// <summary>
		/// Date of today is acquired.
		/// </summary>
		/// <returns>Date of today</returns>
		public int getDate()
		{
			if (!isUnknown() && !isRelatively())
			{
				return (int)(date & 0xf800) >> 11;
			}
			else
			{
				return 0;
			}
		}

		/// <summary>
		/// One day in week in present date is acquired.
		/// </summary>
		/// <returns>One day in present date in the week</returns>
		public int getWeek()
		{
			if (!isUnknown() && !isRelatively())
			{
				return (int)(date & 0x700) >> 8;
			}
			else
			{
				return 0;
			}
		}

		/// <summary>
		/// Year, month and day are set up and the date is matched today.
		/// </summary>
		/// <param name="year">Set-up year</param>
		/// <param name="month">Set-up month</param> 
		/// <param name="day">Set-up day</param>
		public void setAbsolutely(int year, int month, int day)
		{
			if (isNormality(year, month, day) == false)
			{
				throw new ArgumentException();
			}

			// The weekday is computed first and shifted into bits 8-10. year is cast to long
			// because 4095 << 20 overflows int and would be sign-extended.
			date = getWeek(year, month, day);
			date = date << 8;
			//Shift left 20 then add new Year
			date |= ((long)year << 20);
			//Shift left 16 then add new Month
			date |= (month << 16);
			//Shift Left 11 then add new day				
			date |= (day << 11);


		}


		/// <summary>
		/// Decision of today is carried out to whether absolute.
		/// </summary>
		/// <returns>
		/// Successful result. This becomes true when today is absolute.
		/// This becomes false when today is relative or unknown.
		/// </returns>
		public bool isAbsolutely()
		{
			if (isRelatively() == true || isUnknown() == true)
			{
				return false;
			}
			try
			{
				if (isNormality(getYear(), getMonth(), getDate()))
				{
					return true;
				}
			}
			catch (ArgumentException)
			{

			}
			return false;
		}

		/// <summary>
		/// Date of today is acquired in the relative date.
		/// Instead of being acquired is not in the relative date. (there is absoluteness and unknown)
		/// 0 is stored in a return value.
		/// </summary>
		/// <returns>Relative date</returns>
		public int getRelatively()
		{
			if (!isRelatively())
			{
				return 0;
			}
			else
			{
				return (int)(date & 0xf800) >> 11;
			}
		}

		/// <summary>
		/// The relative date of today is set up.
		/// </summary>
		/// <param name="days">Set-up date</param>
		public void setRelatively(int days)
		{
			if (days < 0 || days > 31)
			{
				throw new ArgumentException();
			}
			// Only the day bits are set, so setRelatively(0) stores 0, which still counts as
			// relative.
			date = (days << 11);

		}

		/// <summary>
		/// Decision of a date is carried out to whether relative.
		/// </summary>
		/// <returns>
		/// Successful result. This becomes true when today is relative.
		/// Instead of being relative is false. (there is absoluteness and unknown)
		/// </returns>
		public bool isRelatively()
		{
			// Any bit outside the day field means the value is absolute or unknown.
			if ((date & 0xFFFF07FF) != 0)
			{
				return false;
			}
			int relativeDays = (int)(date & 0xf800) >> 11;
			if (relativeDays < 0 || relativeDays > 31)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// The date of argument date is added in today.
		/// The argument date must be date relatively.
		/// </summary>
		/// <param name="other">Added Date</param>
		/// <returns>
		/// Year existing within the range including day of today is set up.
		/// This is true when there is the year of one more than calculation result.
		/// Besides, again this is false.
		/// </returns>
		public bool add(Date other)
		{
			// other must be relative. For a relative self, sums over 31 wrap by modulo 31 and
			// return true, so 20 + 15 gives 4. For an absolute self, the sum is carried across
			// months and years.
			if (other.isRelatively() == false)
			{
				throw new ArithmeticException();
			}
			if (isRelatively() == true)
			{
				int sum = getRelatively() + other.getRelatively();
				if (sum > 31)
				{
					setRelatively(sum % 31);
					return true;
				}
				else
				{
					setRelatively(sum);
					return false;
				}
			}
			else
			{
				int year = getYear();
				int month = getMonth();
				int day = getDate() + other.getRelatively();
				Date normalized = new Date();
				try
				{
					normalized = createNormality(year, month, day);
				}
				catch (ArgumentException)
				{
					throw new ArithmeticException();
				}
				setAbsolutely(normalized.getYear(), normalized.getMonth(), normalized.getDate());
				// The year change only reaches 4094 when the year wraps between 4095 and 1, which
				// is what makes this return true.
				return Math.Abs(year - getYear()) >= 4094;
			} /* else */

		} //add	   

		/// <summary>
		/// The date of argument date is subtracted from today. 
		/// The argument date must be a date relatively.
		/// </summary>
		/// <param name="other">Subtracted date</param> 
		/// <returns>
		/// Year existing within the range including day of today is set up.
		/// This is true when there is the year of one more than calculation result.
		/// Besides, again this is false.
		/// </returns>
		public bool sub(Date other)
		{
			if (other.isRelatively() == false)
			{
				throw new ArithmeticException();
			}
			if (isRelatively() == true)
			{
				int difference = getRelatively() - other.getRelatively();
				if (difference < 0)
				{
					// For example, 5 - 10 = -5 gives 31 + (-5) = 26. C# % keeps the sign of the
					// dividend.
					difference = 31 + difference % 31;
					setRelatively(difference);
					return true;
				}
				else
				{
					setRelatively(difference);
					return false;
				}
			}
			else
			{

				int year = getYear();
				int month = getMonth();
				int day = getDate() - other.getRelatively();
				Date normalized = new Date();
				try
				{
					normalized = createNormality(year, month, day);
				}
				catch (ArgumentException)
				{
					throw new ArithmeticException();
				}
				setAbsolutely(normalized.getYear(), normalized.getMonth(), normalized.getDate());
				return Math.Abs(year - normalized.getYear()) >= 4094;
			} /* else */

		} //sub

		/// <summary>
		/// Two date is compared. The argument date must be the same interval as today. 
		/// </summary>
		/// <param name="other">Comparison date</param>
		/// <returns>
		/// The value after comparison. 
		/// When today is old it becomes -1. When it is new it becomes 1. When it is the same it becomes 0.
		/// </returns> 
		public int compare(Date other)
		{
			if (isAbsolutely() == true)
			{
				if (other.isAbsolutely() == false)
				{
					throw new ArithmeticException();
				}
			}
			else
			{
				if (isRelatively() == false)
				{
					throw new ArithmeticException();
				}
				if (other.isRelatively() == false)
				{
					throw new ArithmeticException();
				}
			}
			// Year, month and day occupy successively lower bits, so subtracting the raw values
			// orders absolute dates chronologically.
			long difference = date - other.date;
			if (difference < 0)
			{
				return -1;
			}
			// At this point difference can only be 0.
			if (difference <= 0)
			{
				return 0;
			}
			return 1;
		} //compare

		/// <summary>
		/// Decision of whether normal existing in the format stored in the argument is carried out.
		/// </summary>
		/// <param name="year">Year date used for decision</param>
		/// <param name="month">Month date used for decision</param> 
		/// <param name="day">Day data used for decision</param> 
		/// <returns>
		/// True is returned when format exists normally.
		/// False is returned when an abnormal situation exists.
		/// </returns>
		public static bool isNormality(int year, int month, int day)
		{
			try
			{
				// getEndOfDate throws for a year outside 1..4095 or a month outside 1..12, and
				// that becomes false here.
				return day >= 1 && day <= getEndOfDate(year, month);
			}
			catch (ArgumentException)
			{
				return false;
			}
		}

		/// <summary>
		/// The object of date where it becomes normal in the format stored in the argument is generated.
		/// </summary>
		/// <param name="year">Year data used for decision</param>
		/// <param name="month">Month data used for decision</param> 
		/// <param name="day">Day data used for decision</param> 
		/// <returns>Date generated</returns>
		public static Date createNormality(int year, int month, int day)
		{
			// Wraps years into 1..4095 modulo 4095, then carries month and day overflow. For
			// example, (2023, 13, 32) becomes 2024-01-32, which then becomes 2024-02-01.
			if (year < 1)
			{
				// Year 0 becomes 4095 and year -1 becomes 4094.
				year = 4095 + year % 4095;
			}
			if (year > 4095)
			{
				year = year % 4095;
			}
			if (month < 1)
			{
				// Month 0 becomes December of the previous year, and month -12 becomes December
				// two years back.
				year = month / 12 - 1 + year;
				if (year < 1)
				{
					year = 4095 + year % 4095;
				}
				if (year > 4095)
				{
					year = year % 4095;
				}
				month = 12 + month % 12;
			}
			if (month > 12)
			{
				year = (month - 1) / 12 + year;
				if (year < 1)
				{
					year = 4095 + year % 4095;
				}
				if (year > 4095)
				{
					year = year % 4095;
				}
				month = (month - 1) % 12 + 1;
			}
			// Borrows whole months; each pass adds the length of the newly reached month.
			while (day < 1)
			{
				month--;
				if (month < 1)
				{
					year = month / 12 - 1 + year;
					if (year < 1)
					{
						year = 4095 + year % 4095;
					}
					if (year > 4095)
					{
						year = year % 4095;
					}
					month = 12 + month % 12;
				}
				day = day + getEndOfDate(year, month);
			} //while

			while (day > getEndOfDate(year, month))
			{
				day = day - getEndOfDate(year, month);
				month++;
				if (month > 12)
				{
					// month is always 13 here, so the year advances by one and the month becomes
					// 1.
					year = month / 12 + year;
					if (year < 1)
					{
						year = 4095 + year % 4095;
					}
					if (year > 4095)
					{
						year = year % 4095;
					}
					month = month % 12;
				}
			} //while
			Date result = new Date();
			result.setAbsolutely(year, month, day);
			return result;
		} //static createNormality

		/// <summary>
		/// One day in a week in a date stored in the argument is acquired.
		/// It is in 1-7 average.
		/// </summary>
		/// <param name="year">It become year datum that is made basis</param>
		/// <param name="month">It become month datum that is made basis</param> 
		/// <param name="day">It become day datum that is made basis</param> 
		/// <returns>One day in the week</returns>
		public static int getWeek(int year, int month, int day)
		{
			// January and February count as months 13 and 14 of the previous year. The result is
			// 1..7; 2024-01-01 gives 1.
			if (month < 3)
			{
				year--;
				month += 12;
			}
			int yearTerm = year + year / 4 - year / 100 + year / 400;
			return 1 + (yearTerm + (13 * month + 38) / 5 + day) % 7;
		} //getWeek

		/// <summary>
		/// The last day datum of month is acquired.
		/// </summary>
		/// <param name="year">Year datum when generated</param>
		/// <param name="month">Month datum when generated</param> 
		/// <returns>The final day of month</returns>
		public static int getEndOfDate(int year, int month)
		{
			if (year >= 1 && year <= 4095 && month >= 1 && month <= 12)
			{
				int[] daysInMonth = { 0, 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };
				if (month == 2)
				{
					// Gregorian leap year rule.
					if (year % 400 == 0 || year % 4 == 0 && year % 100 != 0)
					{
						daysInMonth[2]++;
					}
				}
				return daysInMonth[month];
			}
			else
			{
				throw new ArgumentException();
			}
		}

		public void Deserialize(BinaryReader r)
		{
			// The four bytes are parsed as a big-endian hex number, so the unknown marker arrives
			// as 0xffffffff. A stream that is already exhausted yields "" and throws
			// FormatException.
			this.date = Int64.Parse(Cpca.ByteArrayToHexString(r.ReadBytes(4)), NumberStyles.HexNumber);
		}
	}
}
