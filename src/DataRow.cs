/*
 * Holds one row of file data: an opaque tag, a status text, a file name and size, and a data path.
 * The constructor sets the path, and the property can replace it later.
 */
using Microsoft.Win32;
using System;
using System.Security.Cryptography;
using System.Windows.Forms;


namespace GDUploadExec
{
    /// <summary>
    /// 
    /// </summary>
    class DataRow
    {
        public object tag { get; set; }
        public String status { get; set; }
        public String filename { get; set; }
        public long filesize { get; set; }
        public String datapath
        {
            get
            {
                return this._datapath;
            }
            set
            {
                this._datapath = value;
            }
        }
        private String _datapath;

        public DataRow(String path)
        {
            this._datapath = path;
        }
    }

}
