using System;
using System.IO;
using System.Linq;
using Common.DependencyServices;
using Common.Utilities;
using Common.ViewModels;
using FM.Common.Caching;

namespace FMApp.Common.ViewModels
{
    /// <summary>
    /// A report or attachment kept as a file of the data folder, under its name. An http(s) address
    /// is downloaded into that file first (a failed download leaves an earlier copy); any other
    /// address names a file saved there already. The page shows the file by name and size.
    /// </summary>
    public class PDFViewerViewModel : ViewModelBase
    {
        readonly string url;
        string fileSize;

        public PDFViewerViewModel(string url, string fileName)
        {
            this.url = url;
            FilePath = DataCache.Instance.GetLocalFilePath(fileName ?? "");
            // A name given as a path or address is shown by its last part.
            FileName = (fileName ?? "").Split('/', '\\').Last();
            PageTitle = FileName;
        }

        public string FileName { get; }

        public string FilePath { get; }

        /// <summary>The file's size, e.g. "12.5 kB"; empty until the file is there.</summary>
        public string FileSize
        {
            get => fileSize;
            private set
            {
                fileSize = value;
                OnPropertyChanged();
            }
        }

        public async void Load()
        {
            IsBusy = true;
            if (url != null && (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
            {
                await new SimpleHttpClient().DownloadStreamAsync(url.HTTPSify(), stream =>
                {
                    DependencyServiceFactory.FileSystem.WriteStream(FilePath, stream);
                    return System.Threading.Tasks.Task.CompletedTask;
                }, e => NoDataDetail = e.Message);
            }
            var file = new FileInfo(FilePath);
            IsBusy = false;
            if (!file.Exists)
            {
                NoDataText = L.T("The file could not be downloaded");
                ShowNoData = true;
                return;
            }
            FileSize = file.Length < 1024 ? $"{file.Length} B" : file.Length < 1024 * 1024 ? $"{file.Length / 1024.0:0.0} kB" : $"{file.Length / (1024.0 * 1024):0.0} MB";
        }
    }
}
