/*
 * View model for creating an image registration at a point on a floor map, tied to floor, building
 * and room IDs. The constructor builds the ImageRegistrationMobile record, and the Name,
 * Description and Is3D setters write straight into it, so it always holds what was entered. Each
 * command only raises its matching event with null arguments; the page does the actual work, such
 * as capturing a picture, and reports back through SelectPicture or RemovePicture. Those two
 * methods keep the preview source, the record's photo bytes and PictureSelected in step.
 */
using System;
using System.IO;
using System.Windows.Input;
using Common.Utilities;
using Common.ViewModels;
using Xamarin.Forms;
using FM.Service;
using Calbedex.Shared.Geometry2D;

namespace FMApp.Assets.ViewModels
{
    public class AddImageRegistrationViewModel : ViewModelBase
    {
        #region fields

        /// <summary>
        /// Public record that collects the entered data; it exists from construction onward, which
        /// the property setters rely on.
        /// </summary>
        public ImageRegistrationMobile ImgReg;

        #region commands

        private ICommand _TakePictureCommand;
        private ICommand _TakeOscPictureCommand;
        private ICommand _SendImageRegistrationCommand;
        private ICommand _RemoveImageCommand;
        #endregion

        
        /// <summary>
        /// Bound flag that lets the page show or hide the picture preview.
        /// </summary>
        private bool _PictureSelected;
        private ImageSource _TakenPictureSource;
        private string _Name;
        private string _Description;


        #endregion

        #region public event handlers

        public event EventHandler TakePictureHandler;
        public event EventHandler TakeOscPictureHandler;
        public event EventHandler SendImageRegistrationHandler;
        public event EventHandler RemoveImageHandler;

        #endregion

        #region public properties

        public ICommand TakePictureCommand
        {
            get => _TakePictureCommand;
            private set
            {
                if (Equals(_TakePictureCommand, value))
                    return;

                _TakePictureCommand = value;
                OnPropertyChanged(nameof(TakePictureCommand));
            }
        }

        public ICommand TakeOscPictureCommand
        {
            get => _TakeOscPictureCommand;
            private set
            {
                if (Equals(_TakeOscPictureCommand, value))
                    return;

                _TakeOscPictureCommand = value;
                OnPropertyChanged(nameof(TakeOscPictureCommand));
            }
        }

        public ICommand SendImageRegistrationCommand
        {
            get => _SendImageRegistrationCommand;
            private set
            {
                if (Equals(_SendImageRegistrationCommand, value))
                    return;

                _SendImageRegistrationCommand = value;
                OnPropertyChanged(nameof(SendImageRegistrationCommand));
            }
        }

        public ICommand RemoveImageCommand
        {
            get => _RemoveImageCommand;
            private set
            {
                if (Equals(_RemoveImageCommand, value))
                    return;

                _RemoveImageCommand = value;
                OnPropertyChanged(nameof(RemoveImageCommand));
            }
        }

        public bool PictureSelected
        {
            get => _PictureSelected;
            set
            {
                if (_PictureSelected == value)
                    return;

                _PictureSelected = value;
                OnPropertyChanged(nameof(PictureSelected));
            }
        }

        public ImageSource TakenPictureSource
        {
            get => _TakenPictureSource;
            set
            {
                if (Equals(_TakenPictureSource, value))
                    return;

                _TakenPictureSource = value;
                OnPropertyChanged(nameof(TakenPictureSource));
            }
        }

        public string Name
        {
            get => _Name;
            set
            {
                if (string.Equals(_Name, value, StringComparison.Ordinal))
                    return;

                _Name = value;
                // The record is updated alongside the backing field; the ordinal check skips both
                // when the text is unchanged.
                ImgReg.Name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        public string Description
        {
            get => _Description;
            set
            {
                if (string.Equals(_Description, value, StringComparison.Ordinal))
                    return;

                _Description = value;
                ImgReg.Description = value;
                OnPropertyChanged(nameof(Description));
            }
        }

        /// <summary>
        /// No backing field: the value lives only in ImgReg, and the getter reads it back for the
        /// equality check.
        /// </summary>
        public bool Is3D
        {
            set
            {
                if (Is3D == value)
                    return;
                ImgReg.Is3D = value;
                OnPropertyChanged(nameof(Is3D));
            }
            get => ImgReg.Is3D;
        }




        #endregion

        #region constructors

        public AddImageRegistrationViewModel(int floorMasterID, int buildingMasterID, int roomMasterID, Double2 mapPos)
        {
            // Each command hands its work to the page through an event, passing null rather than
            // EventArgs.Empty.
            TakePictureCommand = new Command(() => { TakePictureHandler?.Invoke(this, null); });
            TakeOscPictureCommand = new Command(() => { TakeOscPictureHandler?.Invoke(this, null); });
            SendImageRegistrationCommand = new Command(() => { SendImageRegistrationHandler?.Invoke(this, null); });
            RemoveImageCommand = new Command(() => { RemoveImageHandler?.Invoke(this, null); });
            PageTitle = L.T("Add image registration");
            // Map coordinates are copied out of mapPos, so the record keeps the position as it was
            // at construction.
            ImgReg = new ImageRegistrationMobile()
            {
                MapX = mapPos.X,
                MapY = mapPos.Y,
                RelatedFloorMasterID = floorMasterID,
                RelatedBuildingMasterID = buildingMasterID,
                RelatedRoomMasterID = roomMasterID,
            };
        }

        #endregion

        #region methods

        public void SelectPicture(Byte[] image)
        {
            // The factory opens a fresh MemoryStream over the same byte array each time it is
            // called, so the image can be loaded more than once.
            TakenPictureSource = ImageSource.FromStream(() => new MemoryStream(image));
            // The same array reference is stored, not a copy.
            ImgReg.Photo = image;
            // PictureSelected is set last, so the source and photo are already assigned when
            // listeners react.
            PictureSelected = true;
        }

        public void RemovePicture()
        {
            // Clears all three values that SelectPicture set, returning the page to its no-picture
            // state.
            TakenPictureSource = null;
            ImgReg.Photo = null;
            PictureSelected = false;
        }


        #endregion
    }
}
