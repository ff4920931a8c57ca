/*
 * Builds the change/insert-person message text from a SchPersonQry row. The constructor copies the
 * row and turns a null facility code or key number into 0. ToString writes twelve fields, each
 * followed by '|': the person key, last and first names, group, a blank, the trimmed department,
 * the profile, the encoded card number, two blanks, and then the start and stop timestamps.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PrilaRio.DNAFusion;

namespace Jalvaro.Integration
{
    public class SchInsChgPerson : SchBaseMessage
    {
        public SchInsChgPerson()
        {

        }

        public SchInsChgPerson(SchPersonQry card, CardFormat credFormat)
        {
            CardFmt = credFormat;
            var facility  = card.FacilityCode ?? 0;
            // KeyNumber is a decimal, so the cast to ulong drops any fraction, and a negative or
            // too-large value throws OverflowException.
            var keyNumber = (ulong) (card.KeyNumber ?? 0);

            InterfaceId   = card.InterfaceId;
            UserId        = card.UserId;
            KeyCardId     = card.KeyCardId;
            KeyNumber     = keyNumber;
            FacilityCode  = facility;
            LastName      = card.LastName;
            FirstName     = card.FirstName;

            // the group name extracted from the card is actually the Master Group Name - which is what Jalvaro
            // is expecting in the GroupName portion of this message
            GroupName     = card.GroupName;
            Department    = card.Department;
            ProfileName   = card.ProfileName;

            StartDate     = card.StartDate;
            StopDate      = card.StopDate;
        }

        public override SchFunctionTypes FunctionType
        {
            get { return SchFunctionTypes.ChangeInsertPerson; }
        }

        public override string ToString()
        {
            // Department.Trim() throws NullReferenceException when Department is null. The other
            // strings are appended as given, and a null one adds nothing between its separators.
            var data = new List<string>
            {
                PersonKey,
                LastName,
                FirstName,
                GroupName,
                "",
                Department.Trim(),
                ProfileName,
                CardEncoding.EncodeJalvaroCard(KeyNumber, (ulong) FacilityCode, CardFmt),            // Jalvaro requires the Wiegand card number
                "",
                ""
            };
            // Without a start date, the access window opens 30 minutes before local now. For
            // example, at 10:00 it writes 09:30:00 of the same day.
            var startDate = DateTime.Now.AddMinutes(-30);
            if (StartDate.HasValue)
            {
                startDate = StartDate.Value;
            }

            // HH gives a 24-hour clock, so 2:05 pm is written as 14:05:00.
            data.Add($"{startDate:yyyy-MM-dd HH:mm:ss}");

            // Without a stop date, the fixed far-future value above is used as the end of the
            // window.
            var stopDate = new DateTime(2099, 12, 31, 23, 59, 59);
            if (StopDate.HasValue)
            {
                stopDate = StopDate.Value;
            }

            data.Add($"{stopDate:yyyy-MM-dd HH:mm:ss}");

            var sb = new StringBuilder();
            // Every field, including the last, is followed by '|', so the text always ends with a
            // separator.
            foreach (var datum in data)
            {
                sb.Append(datum);
                sb.Append('|');
            }

            return sb.ToString();
        }

        public CardFormat CardFmt { get; set; }

        public UInt64 KeyNumber { get; set; }

        public int FacilityCode { get; set; }

        public string LastName { get; set; }

        public string FirstName { get; set; }

        public string GroupName { get; set; }

        public string Department { get; set; }

        public DateTime? StartDate { get; set; }
    
        public DateTime? StopDate { get; set; }

        public string WorkPhone { get; set; }

        public string ProfileName { get; set; }
    }
}
