/*
 * Computes the time between a birth date and a given date, or today, as whole years, months and
 * remaining days in the public fields. Count rejects a current date earlier in the same year, then
 * branches on whether the current month is after, equal to or before the birth month.
 */
using System;
using System.Web;
using System.Data.SqlClient;

using System.IO.Ports;
using System.Data.OleDb;

using System.Xml.XPath;
using System.Xml.Xsl;





/// <summary>
/// Summary description for Age
/// </summary>
public class Age{
    public int Years;
    public int Months;
    public int Days;

    public Age(DateTime Bday) 
    {
        Count(Bday);
    }

    public Age(DateTime Bday,DateTime Cday) 
    {
        Count(Bday,Cday);
    }
    
    public Age Count(DateTime Bday) 
    {
        return Count(Bday,DateTime.Today);
    }

    public Age Count(DateTime Bday,DateTime Cday) 
    {
        // Any later year passes this test; when the birthday has not yet come round that year, the
        // branches below take one year off.
        if (Cday.Year - Bday.Year > 0 
            || (Cday.Year-Bday.Year == 0 && (Bday.Month < Cday.Month 
            || ((Bday.Month == Cday.Month)&&(Bday.Day <= Cday.Day))))
            ) 
        {
            int DaysInBdayMonth = DateTime.DaysInMonth(Bday.Year, Bday.Month);
            // Days left in the birth month plus the current day; it reaches the month length when
            // Cday.Day >= Bday.Day, which adds one month.
            int DaysRemain = Cday.Day + (DaysInBdayMonth - Bday.Day);

            if (Cday.Month > Bday.Month) 
            {
                Years = Cday.Year - Bday.Year;
                // Example: born on the 10th of a 31-day month, counted on the 15th two months
                // later: DaysRemain = 15 + 21 = 36, Months = 1 + 36/31 = 2, Days = 36 % 31 = 5.
                Months = Cday.Month - (Bday.Month + 1) + Math.Abs(DaysRemain/DaysInBdayMonth);
                Days = (DaysRemain%DaysInBdayMonth+DaysInBdayMonth)%DaysInBdayMonth;

            } else {
                if (Cday.Month == Bday.Month) 
                {
                    if (Cday.Day >= Bday.Day) 
                    {
                        Years = Cday.Year - Bday.Year;
                        Months = 0;
                        Days = Cday.Day - Bday.Day;
                    } else {
                        Years = Cday.Year - 1 - Bday.Year;
                        Months = 11;
                        // Example: born on the 20th of a 31-day month, counted on the 5th of that
                        // month a year later: 0 years, 11 months, 31 - 15 = 16 days.
                        Days = DateTime.DaysInMonth(Bday.Year,Bday.Month) - (Bday.Day - Cday.Day);
                    }
                } else {
                    Years = Cday.Year - 1 - Bday.Year;
                    Months = Cday.Month + (11-Bday.Month) + Math.Abs(DaysRemain/DaysInBdayMonth);
                    Days = (DaysRemain%DaysInBdayMonth+DaysInBdayMonth)%DaysInBdayMonth;
                }
            }
            return this;
        }
        else throw new ArgumentException("Birthday date must be earlier than current date"); 
    }
}
