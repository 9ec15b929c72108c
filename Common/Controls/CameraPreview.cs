using System;
using System.Collections.Generic;
using Common.Models;
using Xamarin.Forms;

namespace Common.Controls
{
    /// <summary>
    /// The live camera picture of a photo page, drawn by the platform renderer, which hands each
    /// photo taken to OnPhotoTaken; that raises PhotoSaved. Without a camera (the stand-in host)
    /// TakePhoto takes a blank placeholder image.
    /// </summary>
    public class CameraPreview : View
    {
        public event EventHandler<PhotoFile> PhotoSaved;

        public bool IsFlashOn { get; private set; }

        public void FlashOnOff()
        {
            IsFlashOn = !IsFlashOn;
            OnPropertyChanged(nameof(IsFlashOn));
        }

        public void TakePhoto()
        {
            OnPhotoTaken(PlaceholderImage.Png(640, 480));
        }

        /// <summary>Delivers a taken photo (image file bytes); null bytes report a failed capture as a null photo.</summary>
        public void OnPhotoTaken(byte[] imageBytes)
        {
            PhotoFile photo = null;
            if (imageBytes != null)
            {
                photo = new PhotoFile { OriginalImageBytes = imageBytes };
                photo.ExifInfo.Add(new KeyValuePair<string, string>("DateTime", DateTime.Now.ToString("yyyy:MM:dd HH:mm:ss")));
            }
            PhotoSaved?.Invoke(this, photo);
        }
    }
}
