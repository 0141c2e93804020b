/*
 * Tests focus stacking in a WPF window and its view model. The user picks one image in a folder,
 * and the view model copies that folder's image files into a fresh output directory. Through an
 * OpenCV wrapper it can then align each image with the next and merge the stack into one flattened
 * image, and it loads every copied image into an index-keyed cache. The window binds to the view
 * model, shows the selected plane and the flattened result, and pans and zooms both images
 * together. Background work reaches the UI through Dispatcher.Invoke, and ProcessCompleted makes
 * the window maximize after a successful run.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;


namespace DeepFocusTestApp
{
    /// <summary>
    /// Interaction logic for DeepFocusTestAppWindow.xaml
    /// </summary>
    public partial class DeepFocusTestAppWindow : Window
    {
        /// <summary>
        /// True between a left-button press and release on either image; mouse moves pan the images
        /// only while it is set.
        /// </summary>
        bool isDragging;
        /// <summary>
        /// Press position relative to the window; each move measures its offset from this point.
        /// </summary>
        System.Windows.Point clickPosition; 
        /// <summary>
        /// Committed pan offset from earlier drags, or null before the first drag or after
        /// ResetView, in which case a drag starts from zero offset.
        /// </summary>
        Point? lastPoint;
        /// <summary>
        /// Offset reached by the latest move; release copies it into lastPoint so the next drag
        /// continues from where this one stopped.
        /// </summary>
        Point tempCurrentPoint;

        /// <summary>
        /// One-step zoom factor: the wheel handler sets it to 1.05 or 0.95, and RefreshImages
        /// applies it once and then sets it back to 1.0.
        /// </summary>
        float zoom = 1.0f;

        public DeepFocusTestAppWindow()
        {
            InitializeComponent();
            var viewModel = new DeepFocusTestAppVM();
            // After each successful run the window is maximized and its layout recomputed with the
            // newly loaded images.
            viewModel.ProcessCompleted += (sender, args) =>
            {
                ResetImages();
            };

            DataContext = viewModel;

            // Both images share the same three handlers, so dragging either one pans both.
            StackImage.PreviewMouseLeftButtonDown += Control_MouseLeftButtonDown;
            StackImage.PreviewMouseLeftButtonUp += Control_MouseLeftButtonUp;
            StackImage.MouseMove += Control_MouseMove;

            FlattenedImage.PreviewMouseLeftButtonDown += Control_MouseLeftButtonDown;
            FlattenedImage.PreviewMouseLeftButtonUp += Control_MouseLeftButtonUp;
            FlattenedImage.MouseMove += Control_MouseMove;

        }
        private void TabControl_OnMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // Wheel input counts only while the pointer is over the tab control; a positive delta
            // zooms in by 5% and any other delta zooms out by 5%.
            if (TabControl.IsMouseOver)
            {
                if (e.Delta > 0)
                {
                    zoom = 1.05f;
                }
                else
                {
                    zoom = 0.95f;
                }
                RefreshImages();
            }
        }

        private void Control_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.isDragging = true;
            Image image = sender as Image;
            
            clickPosition = e.GetPosition(this);
            // Capturing the mouse keeps move and release events coming to this image even if the
            // pointer leaves it mid-drag.
            image.CaptureMouse();
        }

        private void Control_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e) 
        {
            this.isDragging = false;
            var uiElement = sender as Image;
            uiElement.ReleaseMouseCapture();
            // A press and release with no movement re-commits the offset left by the previous
            // drag, or (0,0) before any drag.
            lastPoint = tempCurrentPoint;
        }

        private void Control_MouseMove(object sender, System.Windows.Input.MouseEventArgs e) 
        {
            var uiElement = sender as Image;
            // Moves are ignored unless a drag is active and the sender is an Image.
            if (isDragging && uiElement != null)
            {
                System.Windows.Point currentPosition = e.GetPosition(this.Parent as UIElement);
                
                // Each image gets its own TranslateTransform on the first drag, replacing any
                // other kind of render transform it had.
                var transform = StackImage.RenderTransform as TranslateTransform;
                if (transform == null)
                {
                    transform = new TranslateTransform();
                    StackImage.RenderTransform = transform;
                }

                var transform2 = FlattenedImage.RenderTransform as TranslateTransform;
                if (transform2 == null)
                {
                    transform2 = new TranslateTransform();
                    FlattenedImage.RenderTransform = transform2;
                }

                // Example: a click at (100,100), the pointer now at (130,90) and a committed
                // offset of (20,0) give a translation of (50,-10) on both images.
                double currentOffsetX = currentPosition.X - clickPosition.X;
                double currentOffsetY = currentPosition.Y - clickPosition.Y;

                double lastOffsetX = 0;
                double lastOffsetY = 0;

                if (lastPoint != null)
                {
                    lastOffsetX = lastPoint.Value.X;
                    lastOffsetY = lastPoint.Value.Y;
                }

                transform.X = currentOffsetX + lastOffsetX;
                transform.Y = currentOffsetY + lastOffsetY;

                transform2.X = currentOffsetX + lastOffsetX;
                transform2.Y = currentOffsetY + lastOffsetY;

                // Kept so the button-up handler can commit this offset.
                tempCurrentPoint = new Point(transform.X, transform.Y);
            }
        }



        private void RefreshImages()
        {
            double newWidth;
            // The visible image's rendered width drives both widths so the two stay the same size;
            // for example 800 at factor 1.05 becomes 840. If neither image is visible, the widths
            // are left alone.
            if (StackImage.IsVisible)
            {
                newWidth = StackImage.ActualWidth * zoom;
                StackImage.Width = newWidth;
                FlattenedImage.Width = newWidth;
            }
            else if (FlattenedImage.IsVisible)
            {
                newWidth = FlattenedImage.ActualWidth * zoom;
                StackImage.Width = newWidth;
                FlattenedImage.Width = newWidth; 
            }
            // Forcing layout now lets the next wheel step read the updated ActualWidth.
            UpdateLayout();
            zoom = 1.0f;
        }

        private void ResetImages()
        {
            WindowState = WindowState.Maximized;
            UpdateLayout();
        }

        /// <summary>
        /// Each image whose render transform is a TranslateTransform gets a fresh zero transform,
        /// and the committed offset is dropped so the next drag starts from the origin.
        /// </summary>
        private void ResetView(object sender, RoutedEventArgs e)
        {
            var transform = StackImage.RenderTransform as TranslateTransform;
            if (transform != null)
            {
                transform = new TranslateTransform();
                StackImage.RenderTransform = transform;
            }

            var transform2 = FlattenedImage.RenderTransform as TranslateTransform;
            if (transform2 != null)
            {
                transform2 = new TranslateTransform();
                FlattenedImage.RenderTransform = transform2;
            }

            lastPoint = null;
        }
    }

    /// <summary>
    /// Every settable property except the two bitmaps raises PropertyChanged with its own name
    /// through OnPropertyChanged.
    /// </summary>
    public class DeepFocusTestAppVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Last folder chosen, used as the starting directory of the next file dialog.
        /// </summary>
        private string previousSourceFolder;
        /// <summary>
        /// Directory of the executing assembly; each run's output folder is created beneath it.
        /// </summary>
        private string runningDir;
        private Maps.Common.OpenCV.OpenCV opencv;
        /// <summary>
        /// Set only after a run recreates its output folder; while it is empty, OpenResultsFolder
        /// reports that there are no results.
        /// </summary>
        private string previousOutputFolder;
        private string sourceFolder;
        private string resultText;

        private int selectedPlane;
        private int numberOfPlanes;
        private bool performAdjustment;
        private bool performDeepFocus;

        public event EventHandler ProcessCompleted;

        public string SourceFolder {
            get => sourceFolder;
            set
            {
                sourceFolder = value;
                OnPropertyChanged();
            }
        }

        public Maps.Plugins.Interfaces.IMapsCommand SelectSourceFolderCommand { get; }
        public Maps.Plugins.Interfaces.IMapsAsyncCommand AdjustAndStackSourceCommand { get; }
        public System.Windows.Input.ICommand OpenResultsFolderCommand { get; }

        /// <summary>
        /// These setters raise no notification, so UpdateCurrentImage and FlattenResults raise it
        /// themselves after assigning.
        /// </summary>
        public BitmapSource CurrentImage { get; set; }
        public BitmapSource FlattenedImage { get; set; }

        public string ResultText
        {
            get => resultText; 
            set {
                resultText = value;
                OnPropertyChanged();
            }
        }

        public int SelectedPlane
        {
            get { return selectedPlane; }
            set
            {
                selectedPlane = value;
                // The cached bitmap for the new index is swapped into CurrentImage before this
                // property's own notification.
                UpdateCurrentImage(); // Method to load the corresponding image for the plane
                OnPropertyChanged();
            }
        }

        public int NumberOfPlanes 
        {
            get { return numberOfPlanes; } 
            set 
            {
                numberOfPlanes = value;
                OnPropertyChanged();
            }
        }

        public bool PerformAdjustment
        {
            get => performAdjustment;
            set
            {
                performAdjustment = value;
                OnPropertyChanged();
            }
        }

        public bool PerformDeepFocus
        {
            get => performDeepFocus;
            set
            {
                performDeepFocus = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Keys are positions in the file array of the last run, 0 through NumberOfPlanes - 1,
        /// matching SelectedPlane values.
        /// </summary>
        private readonly Dictionary<int, BitmapSource> imageCache = new Dictionary<int, BitmapSource>();

        public DeepFocusTestAppVM()
        {
            NumberOfPlanes = 0;
            // The cache already exists from its field initializer but is empty, so this lookup
            // finds nothing and CurrentImage stays null.
            SelectedPlane = 0;

            resultText = "select a directory to process";
            runningDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

            SourceFolder = "";
            previousSourceFolder = "";
            opencv = new Maps.Common.OpenCV.OpenCV();

            SelectSourceFolderCommand = new Maps.Plugins.ViewModels.MapsCommand(_ => SelectSourceFolder(), "SelectSourceFolderCommand", false);
            AdjustAndStackSourceCommand = new Maps.Plugins.ViewModels.MapsAsyncCommand(AdjustAndStackSource, "AdjustAndStackSourceCommand", false);
            OpenResultsFolderCommand = new Maps.Plugins.ViewModels.MapsCommand(param => OpenResultsFolder(), "OpenResultsFolderCommand", false);
        }

        private void OpenResultsFolder()
        {
            // The folder path is handed to Process.Start through a ProcessStartInfo.
            if (!string.IsNullOrEmpty(previousOutputFolder))
            {
                Process process = new Process();
                process.StartInfo = new ProcessStartInfo(previousOutputFolder);
                process.Start();
                return;
            }
            MessageBox.Show("No results have been found. Process a stack first.");
        }

        private void SelectSourceFolder()
        {
            try
            {
                // The user picks a file rather than a folder, and only that file's directory is
                // kept.
                var openFileDialog = new Microsoft.Win32.OpenFileDialog();
                openFileDialog.InitialDirectory = previousSourceFolder;
                openFileDialog.Title = "Select one of the stack images";
                openFileDialog.Multiselect = false;

                bool? result = openFileDialog.ShowDialog();

                // Cancelling or closing the dialog gives false and leaves the current folder
                // unchanged.
                if (result.HasValue && result.Value)
                {
                    SourceFolder = Path.GetDirectoryName(openFileDialog.FileName);
                    previousSourceFolder = SourceFolder;
                }

            }
            catch (Exception e)
            {
                MessageBox.Show($"Error selecting source folder: {e.Message}");
            }
        }


        /// <summary>
        /// The Task is built with new Task, so it is not started here and runs only when whoever
        /// receives it starts it. The token keeps it from starting once cancelled, and the copy
        /// step checks it before each file.
        /// </summary>
        private Task AdjustAndStackSource(CancellationToken cancellationToken)
        {
            return new Task(() =>
            {
                try
                {
                    resultText = "";

                    // Both checks, folder exists and holds at least one file of any type, show a
                    // message on the UI thread and end the run without raising ProcessCompleted.
                    if (!Directory.Exists(SourceFolder))
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            MessageBox.Show($"source directory '{SourceFolder}' does not exist. Please select a valid directory.");
                        });
                        return;
                    }

                    if(Directory.GetFiles(SourceFolder).Length == 0)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            return MessageBox.Show($"source directory '{SourceFolder}' has no images. Please select one that does.");
                        });
                        return;
                    }

                    var stackingDir = Path.Combine(SourceFolder);
                    // A fixed folder beside the executable is deleted and recreated on every run,
                    // so the previous run's results are lost.
                    var outputFolder = runningDir + "\\FocusStackTesting";
                    if (Directory.Exists(outputFolder))
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Directory.Delete(outputFolder, true);
                        });
                    }
                    Directory.CreateDirectory(outputFolder);
                    previousOutputFolder = outputFolder;


                    // Copying comes first so that alignment and merging work on the copies in the
                    // output folder.
                    CopyImagesToResultDir(stackingDir, outputFolder, cancellationToken);
                    ProcessImages(outputFolder);

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Raised only when copying and processing finish without an exception.
                        ProcessCompleted?.Invoke(this, EventArgs.Empty);
                    });

                }
                catch (OperationCanceledException)
                {
                    // Reached when ThrowIfCancellationRequested fires during copying.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        return MessageBox.Show($"Operation canceled.");
                    });
                }
                catch (Exception e)
                {
                    MessageBox.Show($"Error stacking images: {e.Message}");
                }
            }, cancellationToken);
        }

        private void ProcessImages(string imagesDir)
        {
            DirectoryInfo di = new DirectoryInfo(imagesDir);
            // The order of this array sets both the alignment pairs and each image's plane index.
            FileInfo[] files = di.GetFiles();

            if (PerformAdjustment)
            {
                // Each file is paired with the next, and the last gets an empty target that
                // FindOffset treats as the end; for three files the pairs are (0,1), (1,2), then
                // (2, empty).
                for (int i = 0; i < files.Length; i++)
                {
                    string sourceFile = files[i].FullName;
                    string targetFile = string.Empty;
                    if (i + 1 < files.Length)
                    {
                        targetFile = files[i + 1].FullName;
                    }
                    FindOffset(sourceFile, targetFile);
                }
            } else
            {
                AddMessage($"Adjustment skipped...");
            }

            if (PerformDeepFocus)
            {
                // The array was read before the DeepFocus subfolder is created, and GetFiles lists
                // only the top level, so the flattened output never joins the stack.
                FlattenResults(files, imagesDir);
            }

            //setup the UI for stack information
            NumberOfPlanes = files.Length;
            // The cache is filled before SelectedPlane is reset, so setting plane 0 finds its
            // bitmap.
            ReloadImageCache(files);

            //grab the first image to display
            SelectedPlane = 0;
        }

        private void FlattenResults(FileInfo[] images, string resultsDir)
        {
            List<string> imageFiles = new List<string>();

            foreach (FileInfo image in images)
            {
                imageFiles.Add(image.FullName);
            }

            // The DeepFocus subfolder is recreated each time, and the merged result is written to
            // Flattened.tif inside it.
            var deepFocusDir = Path.Combine(resultsDir, "DeepFocus");
            var flattenedImage = Path.Combine(deepFocusDir, $"Flattened.tif");

            if (Directory.Exists(deepFocusDir))
            {
                Directory.Delete(deepFocusDir, true);
            }
            Directory.CreateDirectory(deepFocusDir);

            AddMessage($"Flattening Images...");
            opencv.MergeFocusStack(imageFiles, flattenedImage);
            AddMessage($"Flattening Complete");

            Application.Current.Dispatcher.Invoke(() =>
            {
                // Loaded on the UI thread, like the cached bitmaps.
                FlattenedImage = BitmapFromUri(flattenedImage);
            });
            // Raised here because the property setter raises no notification.
            OnPropertyChanged(nameof(FlattenedImage));

        }

        private void ReloadImageCache(FileInfo[] images)
        {
            // Runs entirely on the UI thread so the bitmaps are created there; keys restart at 0
            // on every reload.
            Application.Current.Dispatcher.Invoke(() =>
            {
                imageCache.Clear();
                int i = 0;
                foreach (FileInfo image in images)
                {
                    //THIS MAY nOT BE SUPER ROBUST. Images need to be processed on a stream, not a URI
                    BitmapSource bitmap = BitmapFromUri(image.FullName);
                    imageCache.Add(i, bitmap);
                    i++;
                }
            });
        }
        private BitmapSource BitmapFromUri(string source)
        {
            BitmapImage bitmap = new BitmapImage();
            using (var stream = File.Open(source, FileMode.Open))
            {
                bitmap.BeginInit();
                bitmap.StreamSource = stream;
                // OnLoad decodes the whole image during EndInit, so the stream can be closed as
                // the using block ends without the bitmap keeping the file open.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
            }
            return bitmap; 
        }


        /// <summary>
        /// Copies only top-level files ending in .tiff, .tif, .png or .jpg, compared in lower case;
        /// other files are skipped without a message.
        /// </summary>
        private void CopyImagesToResultDir(string source, string target, CancellationToken cancellationToken)
        {
            AddMessage("Initiating image copy to output...");
            var files = Directory.GetFiles(source);
            foreach (var file in files)
            {
                // Cancellation is checked before each file, so a cancel stops between files and
                // leaves earlier copies in place.
                cancellationToken.ThrowIfCancellationRequested();

                var fileExtension = Path.GetExtension(file).ToLower();
                if (fileExtension != ".tiff" && fileExtension != ".tif" && fileExtension != ".png" && fileExtension != ".jpg")
                {
                    continue;
                }

                var fileName = Path.GetFileName(file);
                var destFile = Path.Combine(target, fileName);
                AddMessage($"Copying {fileName}");
                // No overwrite is requested, which works because the target folder was just
                // created empty.
                File.Copy(file, destFile);
            }
            AddMessage("Copy complete");
        }

        private void FindOffset(string firstImageFile, string secondImageFile)
        {

            // An empty second file marks the end of the alignment pass and only logs completion.
            if (String.IsNullOrEmpty(secondImageFile))
            {
                AddMessage("--> process complete");
                return;
            }

            var maxFeatures = 1000;
            var keepPercentage = 35;
            var imageOffset = opencv.MatchFeatureAndOverwrite(firstImageFile, secondImageFile, maxFeatures, keepPercentage);
            // The offsets are converted to decimal and rounded to three places for the log only;
            // for example 1.23456 is logged as 1.235.
            decimal offsetX = Math.Round((decimal)imageOffset.XOffset, 3);
            decimal offsetY = Math.Round((decimal)imageOffset.YOffset, 3);
            decimal offsetR = Math.Round((decimal)imageOffset.ROffset, 3);
            AddMessage($"offset x: {offsetX}, y: {offsetY}, r: {offsetR}");
        }

        private void AddMessage(string message) 
        {
            // Marshals to the UI thread, and both appends go through ResultText, so each message
            // raises two change notifications.
            Application.Current.Dispatcher.Invoke(() =>
            {
                ResultText += message;
                ResultText += "\n";
            });
        }

        private void UpdateCurrentImage()
        {
            // An index with no cached bitmap leaves CurrentImage unchanged.
            if (imageCache.ContainsKey(SelectedPlane))
            {
                CurrentImage = imageCache[SelectedPlane];
                OnPropertyChanged(nameof(CurrentImage));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters need not pass it.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
