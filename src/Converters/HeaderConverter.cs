/*
 * Produces a 1-based row number for a row header from two bound values: the items source and the
 * current item. For a DataView it looks up the item's underlying DataRow in the table's Rows. For
 * any other enumerable it scans for the first equal item. Any failed lookup shows an empty header.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Windows.Data;

namespace CampaignEditor.Converters
{
    public class HeaderConverter : IMultiValueConverter
    { 

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            int index = -1;

            if (values[0] is DataView)
            {
                DataRowView row = values[1] as DataRowView;// ovo je refrenca na tu liniju koja se generira... 
                // The position comes from the DataTable, not the view, so the number follows table
                // order rather than the view's current sort or filter.
                index = row == null ? -1 : (values[0] as DataView).Table.Rows.IndexOf(row.Row);
            }
            else
            {
                index = IndexOf(values[0] as IEnumerable, values[1]);
            }
            

            if (index == -1)
            {
                return "";
            }

            // Index 0 is shown as "1".
            return (index + 1).ToString();
           
        }
        /// <summary>
        /// Linear scan using object.Equals. It returns the first match's position, or -1 for a null
        /// source or no match, so duplicate items all show the first one's number.
        /// </summary>
        static int IndexOf(IEnumerable source, object value)
        {
            int index = 0;

            if (source == null) return -1;

            foreach (var item in source)
            {
                if (Equals(item, value)) return index;

                index++;
            }

            return -1;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

       
    }
}
