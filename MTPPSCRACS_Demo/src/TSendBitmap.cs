/*
 * Lets the user pick a bitmap, converts its pixels to a raw byte array and sends it to the device
 * slot in MESSAGE_ID. showAppDialog must run first: it rejects slot 0 and stores the chosen path
 * in mBitmapFile, or an empty string on cancel. execute then skips the send when the path is empty
 * or the slot is not positive, and shows any conversion or send error in a message box. Otherwise
 * it leaves Busy set until a progress update reaches 2.0.
 */
using System;
using System.IO;
using System.Windows.Forms;
using TelsaLio.MTPPSCRA;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Reflection;

namespace MTPPSCRACS_Demo
{
    class TSendBitmap : TEST_MTPPSCRA
    {
        /// <summary>
        /// This starting path is used if execute runs without showAppDialog; getLocalFile replaces
        /// it.
        /// </summary>
        private String mBitmapFile = "C:\\Temp\\ContosoLogo.bin";

        public
        TSendBitmap() : base("sendBitmap") { }

        private
        bool getLocalFile()
        {
            try
            {
                OpenFileDialog ofd = new OpenFileDialog();
                ofd.Filter = "bmp files (*.bmp*)|*.BMP*|All files (*.*)|*.*";
                ofd.FilterIndex = 1;
                ofd.InitialDirectory = ".";
                ofd.Title = "Select txt file";
                ofd.Multiselect = false;
                
                // Cancel clears the path, so execute then sends nothing.
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    mBitmapFile = ofd.FileName;
                    return true;
                }
                else
                    mBitmapFile = "";
            }
            catch (Exception e)
            {
                // Dialog errors are rethrown with a prefix instead of being reported by returning
                // false.
                throw new Exception("Error while selecting file name\n" + e.Message);
            }
            return false;
        }//getLocalFile

        public override bool
        showAppDialog()
        {
            if (MESSAGE_ID == 0)
            {
                System.Windows.Forms.MessageBox.Show("Error Slot=0", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            else
                return getLocalFile();
        }//showAppDialog

        /// <summary>
        ///   Open the file, convert the contents to a byte array, and return the byte array  
        /// </summary>
        /// <param name="filename"> Bitmap file name </param>
        private byte[] GetBitmapBytes(string filename)
        {
            // Every failure is rethrown with one prefix, so execute's message box shows where the
            // conversion failed; the bitmap and its stream are disposed either way.
            try
            {
                using MemoryStream ms = new MemoryStream();
                using Bitmap bmap = new Bitmap(filename);
                bmap.Save(ms, ImageFormat.Bmp);

                // Accepts 1-bit indexed, 16-bit RGB565, 24-bit RGB and 32-bit RGB sources. Any
                // other pixel format, such as 8-bit indexed, is rejected.
                if (bmap.PixelFormat != PixelFormat.Format1bppIndexed
                    && bmap.PixelFormat != PixelFormat.Format16bppRgb565
                    && bmap.PixelFormat != PixelFormat.Format24bppRgb
                    && bmap.PixelFormat != PixelFormat.Format32bppRgb)
                {
                    throw new Exception("BMP format is not bitonal (black/white) or R5G6B5");
                }

                PixelFormat format;
                // 1-bit images keep their format; the other three accepted formats are converted
                // to RGB565 by LockBits.
                if (bmap.PixelFormat == PixelFormat.Format1bppIndexed)
                    format = PixelFormat.Format1bppIndexed;
                else
                    format = PixelFormat.Format16bppRgb565;

                System.Drawing.Rectangle rect = new System.Drawing.Rectangle(0, 0, bmap.Width, bmap.Height);
                BitmapData bmpData = bmap.LockBits(rect, ImageLockMode.ReadWrite, format);
                IntPtr ptr = bmpData.Scan0;
                // Stride is the row width in bytes, including padding to a multiple of four. A
                // 100x50 1-bit image therefore gives 16 x 50 = 800 bytes, and the same image in
                // RGB565 gives 200 x 50 = 10000 bytes.
                int bytes = bmpData.Stride * bmap.Height;
                byte[] imgBytes = new byte[bytes];
                Marshal.Copy(ptr, imgBytes, 0, bytes);
                // Pixels are copied out before UnlockBits, so the returned array does not depend
                // on the bitmap once it is disposed.
                bmap.UnlockBits(bmpData);
                return imgBytes;
            }
            catch (Exception e)
            {
                throw new Exception("Error while converting input file to byte array\n" + e.Message);
            }//try-catch
        }//GetBitmapBytes

        public override void
        execute()
        {
            try
            {
                if (!mBitmapFile.Equals("") && (MESSAGE_ID > 0))
                {
                    byte[] data = GetBitmapBytes(mBitmapFile);
                    
                    printMessage(String.Format("{0} {1} : \r\n", MethodBase.GetCurrentMethod().Name, FUNCTION_NAME));
                    // Sends with second argument 1. The status from the ref argument is then
                    // replaced by getStatusCode.
                    retCode = m_IPAD.sendBitmap(MESSAGE_ID, 1, data, ref opStatus);
                    opStatus = m_IPAD.getStatusCode();

                    if ((retCode != 0) || (opStatus != 0))
                        Busy = false;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }//execute

        public override void 
        onProgressUpdateEvent(byte opStatus, int UpdateItem, double updateProgress)
        {
            base.onProgressUpdateEvent(opStatus, UpdateItem, updateProgress);

            // Only progress of 2.0 or more ends the wait; lower updates leave Busy set.
            if (updateProgress >= 2.0)
                Busy = false;
        }//onProgressUpdateEvent
    }
}//MTPPSCRACS_Demo
