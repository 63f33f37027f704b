using System;
using System.Collections.Generic;

namespace FENLAFEN
{
    /// <summary>
    /// Undoes MTSliperOut: collects bytes across reads and raises OnDataReady with each frame found
    /// between two 192 bytes, with 219 220 turned back into 192 and 219 221 into 219.
    /// </summary>
    public class MTSlipperIn
    {
        public event EventHandler<byte[]> OnDataReady;

        private readonly List<byte> frame = new List<byte>();
        private bool escaped;

        public void Add(IEnumerable<byte> data)
        {
            foreach (byte current in data)
            {
                if (current == 192)
                {
                    if (frame.Count > 0 && OnDataReady != null)
                        OnDataReady(this, frame.ToArray());
                    frame.Clear();
                    escaped = false;
                }
                else if (escaped)
                {
                    frame.Add(current == 220 ? (byte)192 : current == 221 ? (byte)219 : current);
                    escaped = false;
                }
                else if (current == 219)
                {
                    escaped = true;
                }
                else
                {
                    frame.Add(current);
                }
            }
        }
    }
}
