using System;
using System.Collections;
using System.Globalization;
using System.Xml;

namespace PortablePersonality.Protocol
{
    /// <summary>
    /// Orders the item children of a list node by the value of their info child whose id is the
    /// sort key (ids compared ignoring case). Numeric merge modes compare the values as numbers,
    /// all others as text. An item without that info child comes first.
    /// </summary>
    public class XmlListChildNodeComparer : IComparer
    {
        #region Constructor
        public XmlListChildNodeComparer(string sortKey, PpMergeMode mode)
        {
            m_sortKey = sortKey;
            m_bNumeric = mode == PpMergeMode.MERGE_INTEGER ||
                mode == PpMergeMode.MERGE_MIN ||
                mode == PpMergeMode.MERGE_MAX ||
                mode == PpMergeMode.MERGE_MULTIPLY ||
                mode == PpMergeMode.MERGE_ADD;
        }
        #endregion Constructor

        public int Compare(object x, object y)
        {
            string valueX = GetSortValue((XmlNode)x);
            string valueY = GetSortValue((XmlNode)y);

            if (valueX == null || valueY == null)
            {
                if (valueX == valueY)
                    return 0;
                return (valueX == null) ? -1 : 1;
            }

            double numberX, numberY;
            // Values that are no numbers fall back to text order.
            if (m_bNumeric &&
                double.TryParse(valueX, NumberStyles.Float, CultureInfo.InvariantCulture, out numberX) &&
                double.TryParse(valueY, NumberStyles.Float, CultureInfo.InvariantCulture, out numberY))
            {
                return numberX.CompareTo(numberY);
            }
            return string.CompareOrdinal(valueX, valueY);
        }

        /// <summary>
        /// The text of the first value element of the info child that carries the sort key, or
        /// null when there is none.
        /// </summary>
        private string GetSortValue(XmlNode item)
        {
            foreach (XmlNode info in item.ChildNodes)
            {
                XmlAttribute id = info.Attributes["id"];
                if (id != null && 0 == string.Compare(id.Value, m_sortKey, true))
                {
                    XmlElement value = info["value"];
                    return (value == null) ? null : value.InnerText;
                }
            }
            return null;
        }

        #region PRIVATE VARIABLES
        private string m_sortKey = null;
        private bool m_bNumeric = false;
        #endregion
    }
}
