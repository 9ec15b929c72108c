/*
 * Captures a photo on a camera through the shared client and hands the downloaded image bytes to
 * the view. The constructor wires three commands and starts a background fetch of supported
 * resolutions, which ChangeResolutionPressed later passes to subscribers; SetFileFormats sends a
 * chosen one back to the client. TakePicture starts the capture, polls the command status by its
 * id until a file URL appears, then downloads the file. Progress and results travel through events
 * rather than return values. Each capture gets its own cancellation source, and
 * PictureTakenHandler receives the bytes on success and null when the run faults.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Input;
using Common.Utilities;
using Common.ViewModels;
using FMApp.Common.Service;
using Xamarin.Forms;
using FMApp.DependencyServices;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace FMApp.Assets.ViewModels
{
    public class AddOscPhotoViewModel : ViewModelBase
    {
        private ICommand cancelOscImageCommand;
        private ICommand takePictureCommand;
        private ICommand switchToThetaWifiCommand;
        private ICommand selectedPictureCommand;
        private ICommand changeResolutionCommand;
        private ICommand getInfoCommand;

        /// <summary>
        /// Every property setter here returns early when the value is unchanged, so bindings are
        /// notified only on a real change; the command setters are private and run only from the
        /// constructor.
        /// </summary>
        public ICommand CancelOscImageCommand
        {
            get { return cancelOscImageCommand; }
            private set
            {
                if (Equals(cancelOscImageCommand, value)) return;
                cancelOscImageCommand = value;
                OnPropertyChanged("CancelOscImageCommand");
            }
        }

        public ICommand TakePictureCommand
        {
            get { return takePictureCommand; }
            private set
            {
                if (Equals(takePictureCommand, value)) return;
                takePictureCommand = value;
                OnPropertyChanged("TakePictureCommand");
            }
        }

        public ICommand SwitchToThetaWifiCommand
        {
            get { return switchToThetaWifiCommand; }
            private set
            {
                if (Equals(switchToThetaWifiCommand, value)) return;
                switchToThetaWifiCommand = value;
                OnPropertyChanged("SwitchToThetaWifiCommand");
            }
        }



        public ICommand SelectedPictureCommand
        {
            get { return selectedPictureCommand; }
            private set
            {
                if (Equals(selectedPictureCommand, value)) return;
                selectedPictureCommand = value;
                OnPropertyChanged("SelectedPictureCommand");
            }
        }



        public ICommand ChangeResolutionCommand
        {
            get { return changeResolutionCommand; }
            private set
            {
                if (Equals(changeResolutionCommand, value)) return;
                changeResolutionCommand = value;
                OnPropertyChanged("ChangeResolutionCommand");
            }
        }

        public ICommand GetInfoCommand
        {
            get { return getInfoCommand; }
            private set
            {
                if (Equals(getInfoCommand, value)) return;
                getInfoCommand = value;
                OnPropertyChanged("GetInfoCommand");
            }
        }

        /// <summary>
        /// The view learns of each step through these events; payloads are the current resolution
        /// list, progress records, or the image bytes (null on failure).
        /// </summary>
        public event EventHandler<List<Resolution>> ChangeResolutionHandler;
        public event EventHandler StartTakingPictureHandler;
        public event EventHandler<OscImageProgress> ReportProgressHandler;
        public event EventHandler UnableToConnectHandler;
        public event EventHandler CancelOscImageHandler;
        public event EventHandler<byte[]> PictureTakenHandler;

        private ImageSource _TakenPictureSource;
        public ImageSource TakenPictureSource
        {
            get { return _TakenPictureSource; }
            private set
            {
                if (Equals(_TakenPictureSource, value)) return;

                _TakenPictureSource = value;
                OnPropertyChanged("TakenPictureSource");
            }
        }

        private bool _IsConnectedToOsc;
        public bool IsConnectedToOsc
        {
            get { return _IsConnectedToOsc; }
            set
            {
                if (_IsConnectedToOsc == value) return;
                _IsConnectedToOsc = value;
                OnPropertyChanged(nameof(IsConnectedToOsc));
            }
        }

        private string _ThetaName = "XS00272350";
        public string ThetaName
        {
            get { return _ThetaName; }
            set
            {
                // Ordinal comparison, so a name differing only in case still counts as a change
                // and notifies.
                if (string.Equals(_ThetaName, value, StringComparison.Ordinal)) return;

                _ThetaName = value;
                OnPropertyChanged("ThetaName");
            }
        }

        private bool _IsLoading;
        public bool IsLoading
        {
            get { return _IsLoading; }
            set
            {
                if (_IsLoading == value) return;
                _IsLoading = value;
                OnPropertyChanged(nameof(IsLoading));
            }
        }

        private bool _IsLoadingPreview;
        public bool IsLoadingPreview
        {
            get { return _IsLoadingPreview; }
            set
            {
                if (_IsLoadingPreview == value) return;
                _IsLoadingPreview = value;
                OnPropertyChanged(nameof(IsLoadingPreview));
            }
        }

        private bool _TakingPhoto;
        public bool TakingPhoto
        {
            get { return _TakingPhoto; }
            set
            {
                if (_TakingPhoto == value) return;
                _TakingPhoto = value;
                OnPropertyChanged(nameof(TakingPhoto));
            }
        }

        private bool _PictureSelected;
        public bool PictureSelected
        {
            get { return _PictureSelected; }
            set
            {
                if (_PictureSelected == value) return;
                _PictureSelected = value;
                OnPropertyChanged(nameof(PictureSelected));
            }
        }

        private INetworkClient _network;
        /// <summary>
        /// Public and set once in the constructor; every camera call in this class goes through it.
        /// </summary>
        public SharedOscClient SharedOsc;


        private bool onOscWifi;


        /// <summary>
        /// Starts empty so ChangeResolutionPressed never hands out null, even if pressed before
        /// GetFileFormats has finished.
        /// </summary>
        private List<Resolution> supportedResolutions = new List<Resolution>();


        /// <summary>
        /// Holds the most recent download; each successful capture overwrites it and RemovePicture
        /// leaves it as is.
        /// </summary>
        private byte[] bytes;   
        public Task<Task> currentTask;
        public CancellationToken cancelToken;
        /// <summary>
        /// Replaced on every TakePicture call, so cancelling an older source does not affect the
        /// newest capture.
        /// </summary>
        public CancellationTokenSource tokenSource;

        public AddOscPhotoViewModel(SharedOscClient oscClient)
        {
            SharedOsc = oscClient;
            
            TakePictureCommand = new Command(TakePicture);
            CancelOscImageCommand = new Command(CancelImageClicked);
            ChangeResolutionCommand = new Command(ChangeResolutionPressed);


            PageTitle = L.T("Add image registration");
            GetFileFormats();
        }

        private void GetFileFormats()
        {
            // Fire-and-forget: if the fetch throws, the failure stays in the unobserved inner task
            // and the list remains empty.
            Task.Factory.StartNew(async () =>
            {
                // The field is replaced by the result, not merged into it.
                supportedResolutions = await SharedOsc.GetFileFormatSupport();
            });
        }

        private void CancelImageClicked()
        {
            CancelOscImageHandler?.Invoke(this, null);
        }

        private void ChangeResolutionPressed()
        {
            // Passes the list object as it stands at the time of the press, which may still be the
            // initial empty list.
            ChangeResolutionHandler?.Invoke(this, supportedResolutions);
        }

        /// <summary>
        /// Async void, so the caller cannot await the change and any exception from the client is
        /// not returned to it.
        /// </summary>
        public async void SetFileFormats(Resolution res)
        {
            await SharedOsc.SetImageResolution(res);
        }

        private void TakePicture()
        {
            StartTakingPictureHandler?.Invoke(this, null);

            tokenSource = new CancellationTokenSource();
            cancelToken = tokenSource.Token;

            // StartNew with an async lambda yields a Task<Task> whose outer task finishes at the
            // first await. Unwrap below is what observes the whole run, including its exceptions.
            currentTask = Task.Factory.StartNew(async () =>
            {
                PictureSelected = true;
                IsLoading = true;
                // The response carries the "id" that both polling loops use to query this capture.
                var command = await SharedOsc.TakePicture();

                // Progress is reported as a fraction from 0 to 1: 0, 0.3, 0.6, 0.8 and finally 1.
                ReportProgressHandler?.Invoke(this, new OscImageProgress()
                {
                    Message = L.T("Waiting for camera.."),
                    Percentage = 0
                });
                

                // One start time serves both loops, so the 500 ms covers capture and download
                // together.
                var startTime = DateTime.Now;

                string fileUri = null;

                // This polls the command status with the id from the TakePicture response. It
                // leaves through a break on state "done" or on a failed request, or after 500 ms;
                // until then "inProgress" and any other state keep it polling.
                while ((DateTime.Now - startTime).TotalMilliseconds < 500)
                {
                    try
                    {
                        // A failure anywhere in this block, including a missing "id", lands in the
                        // outer catch, which ends the polling.
                        var id = (command["id"] as JToken).Value<string>();

                        var status = await SharedOsc.GetCommandStatus(id);

                        if (status["state"] == "inProgress")
                        {
                            // A status without progress or completion is swallowed here so polling
                            // continues.
                            try
                            {
                                var progress = status["progress"];
                                var completion = progress["completion"];

                                ReportProgressHandler?.Invoke(this, new OscImageProgress()
                                {
                                    Message = L.T("Processing photo.."),
                                    Percentage = 0.3
                                });
                                
                            }
                            catch
                            {
                            }
                        }

                        if (status["state"] == "done")
                        {
                            try
                            {
                                var result = status["results"];

                                var url = result["fileUrl"] as JToken;
                                fileUri = url.Value<string>();

                                break;
                            }
                            catch (Exception)
                            {
                                // A "done" status with no usable fileUrl re-initialises the
                                // client; fileUri stays null, so the run then throws the timeout
                                // exception below.
                                SharedOsc.Init();
                                break;
                            }
                        }
                    }
                    catch
                    {
                        break;
                    }
                }

                // Reached when the loop exits without a file URL. The exception faults the inner
                // task, which hands subscribers null below.
                if (fileUri == null)
                    throw new Exception("Take picture timed out");

                // IsLoading is cleared once a URL exists; the fault continuation clears it when no
                // URL was found.
                IsLoading = false;
                PictureSelected = true;

                ReportProgressHandler?.Invoke(this, new OscImageProgress()
                {
                    Message = L.T("Transferring photo from camera.."),
                    Percentage = 0.6
                });

                // A failure during the download is not caught and faults the run, so subscribers
                // get null.
                bytes = await SharedOsc.DownloadFile(fileUri);

                // This polls the same command id again after the download and stops on "done", or
                // once 500 ms have passed since the capture started. Since the command already
                // reported done above, it normally breaks on the first pass.
                while ((DateTime.Now - startTime).TotalMilliseconds < 500)
                {

                    // Unlike the first loop, nothing here catches a failed status request, so an
                    // error faults the run. If capture took 300 ms and the download 250 ms, 550 ms
                    // have passed and this loop never runs.
                    var id = (command["id"] as JToken).Value<string>();

                    var status = await SharedOsc.GetCommandStatus(id);

                    if (status["state"] == "inProgress")
                    {
                        try
                        {
                            var progress = status["progress"];
                            var completion = progress["completion"];

                            ReportProgressHandler?.Invoke(this, new OscImageProgress()
                            {
                                Message = L.T("Transferring photo from camera.."),
                                Percentage = 0.8
                            });
                        }
                        catch
                        {

                        }
                    }

                    // If "done" never appears within the budget, the loop simply ends and the
                    // photo is still reported as taken.
                    if (status["state"] == "done")
                    {
                        break;

                    }
                }

                // Cancellation is checked only here, so a cancel during the run does not stop the
                // camera requests; it only suppresses the final progress report and the bytes.
                if (!cancelToken.IsCancellationRequested)
                {
                    ReportProgressHandler?.Invoke(this, new OscImageProgress()
                    {
                        Message = L.T("Transferring photo from camera.."),
                        Percentage = 1
                    });

                    PictureTakenHandler?.Invoke(this, bytes);
                }

            }, cancelToken);

            // A failed capture (the camera unreachable or in error, no file URL, no "done" in time)
            // hands subscribers null, unless a cancellation was requested.
            currentTask.Unwrap().ContinueWith(t =>
            {
                IsLoading = false;
                PictureTakenHandler?.Invoke(this, null);
            }, cancelToken, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        }

        /// <summary>
        /// Resets only the display state; the camera is not contacted and the last downloaded bytes
        /// stay in the field.
        /// </summary>
        public void RemovePicture()
        {
            TakenPictureSource = null;
            PictureSelected = false;
        }
    }
}
