/*
 * Wraps bytes in a SLIP frame: 192 at each end, with inner 192 written as 219 220 and 219 as 219
 * 221.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENLAFEN
{

    public class MTSliperOut
    {
        /// <summary>
        /// Example: {1, 192, 219} becomes {192, 1, 219, 220, 219, 221, 192}; empty input gives
        /// {192, 192}.
        /// </summary>
        public byte[] Convert(IEnumerable<byte> data)
        {
            List<byte> list = new List<byte>();
            list.Add(192);
            foreach (byte current in data)
            {
                if (current == 192)
                {
                    list.Add(219);
                    list.Add(220);
                }
                else
                {
                    if (current == 219)
                    {
                        list.Add(219);
                        list.Add(221);
                    }
                    else
                    {
                        list.Add(current);
                    }
                }
            }
            list.Add(192);
            return list.ToArray();
        }
     }
}
