/*
 * Declares callbacks for one uploaded file name and selected names.
 */
using System.Collections.Generic;
using System.Windows.Controls;

namespace WpfFTP
{
    public delegate void FileUploadedHandler(string fileName);
    public delegate void UsedFilters(IEnumerable<string> filesSelected);
}
