/*
 * Checks the OpenCV wrapper's image alignment and focus stacking against synthetic scenes whose
 * right answer is known. Each test draws a scene and alters it in a known way, either a shift or a
 * half-image blur. It writes the results as files in a temporary directory, calls the wrapper with
 * those paths and reads the output files back to compare them with the untouched scene. xUnit
 * builds a new instance for each test, so each test gets its own directory, which Dispose deletes
 * with its contents.
 */
using System;
using System.Collections.Generic;
using System.IO;

using OpenCvSharp;
using Xunit;

namespace Maps.Common.Tests
{
    public class OpenCVTests : IDisposable
    {
        #region Setup

        readonly string dir = Directory.CreateTempSubdirectory("opencv-tests").FullName;
        readonly Maps.Common.OpenCV.OpenCV opencv = new Maps.Common.OpenCV.OpenCV();

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        // a scene of random shapes, drawn the same way every time
        static Mat Scene(MatType type, Scalar background, double maxValue)
        {
            // The fixed seed makes every call draw the same 120 shapes, so scenes built with the
            // same arguments are equal pixel for pixel.
            var random = new Random(7);
            var scene = new Mat(300, 400, type, background);
            for (int i = 0; i < 120; i++)
            {
                var colour = new Scalar(random.NextDouble() * maxValue, random.NextDouble() * maxValue, random.NextDouble() * maxValue);
                var centre = new Point(random.Next(400), random.Next(300));
                // Even passes draw filled circles of radius 3 to 19, and odd passes draw filled
                // rectangles 4 to 29 pixels a side; thickness -1 fills them, and shapes that run
                // past the edge are clipped.
                if (i % 2 == 0)
                    Cv2.Circle(scene, centre, random.Next(3, 20), colour, -1);
                else
                    Cv2.Rectangle(scene, new Rect(centre.X, centre.Y, random.Next(4, 30), random.Next(4, 30)), colour, -1);
            }
            return scene;
        }

        string Save(string name, Mat image)
        {
            string file = Path.Combine(dir, name);
            Cv2.ImWrite(file, image);
            return file;
        }

        /// <summary>
        /// Only the first channel counts: Val0 is the mean of channel 0 of the absolute difference
        /// inside the region.
        /// </summary>
        static double MeanDifference(Mat a, Mat b, Rect region)
        {
            using (var difference = new Mat())
            {
                Cv2.Absdiff(a[region], b[region], difference);
                return Cv2.Mean(difference).Val0;
            }
        }

        #endregion
        #region Alignment

        [Fact]
        public void MatchFeatureAndOverwrite_ReturnsOffsetAndAlignsSecondImage()
        {
            using (Mat scene = Scene(MatType.CV_8UC3, new Scalar(40, 40, 40), 255))
            using (Mat shift = Mat.FromArray(new double[,] { { 1, 0, 12 }, { 0, 1, -7 } }))
            using (Mat shifted = new Mat())
            {
                // The matrix moves the content 12 pixels right and 7 up. This leaves a 12-column
                // strip on the left and a 7-row strip at the bottom filled with the black border
                // value.
                Cv2.WarpAffine(scene, shifted, shift, scene.Size());
                string first = Save("first.png", scene);
                string second = Save("second.png", shifted);
                // The 20-pixel margin keeps those uncovered strips out of every comparison, since
                // no alignment can restore them.
                var interior = new Rect(20, 20, 360, 260);
                // Makes sure the shift alone changes the interior enough that the later check
                // below 3 proves a real alignment.
                Assert.True(MeanDifference(scene, shifted, interior) > 20);

                // The returned offset should match the applied shift, and the second file should
                // be rewritten in place, aligned onto the first.
                var offset = opencv.MatchFeatureAndOverwrite(first, second, 1000, 35);

                Assert.InRange(offset.XOffset, 11, 13);
                Assert.InRange(offset.YOffset, -8, -6);
                Assert.InRange(offset.ROffset, -0.5, 0.5);
                using (Mat aligned = Cv2.ImRead(second, ImreadModes.Unchanged))
                {
                    // Reading with Unchanged keeps the stored type, so this catches a rewrite that
                    // alters the depth or the channel count.
                    Assert.Equal(MatType.CV_8UC3, aligned.Type());
                    Assert.True(MeanDifference(scene, aligned, interior) < 3);
                }
            }
        }

        [Fact]
        public void MatchFeatureAndOverwrite_FeaturelessImagesThrowNamingBothFiles()
        {
            // A uniform grey image has no features to match, so the call must fail, and its
            // message has to name both paths.
            using (Mat plain = new Mat(300, 400, MatType.CV_8UC1, new Scalar(128)))
            {
                string first = Save("plain1.png", plain);
                string second = Save("plain2.png", plain);

                var error = Assert.ThrowsAny<Exception>(() => opencv.MatchFeatureAndOverwrite(first, second, 1000, 35));

                Assert.Contains(first, error.Message);
                Assert.Contains(second, error.Message);
            }
        }

        #endregion
        #region Focus Stacking

        [Fact]
        public void MergeFocusStack_TakesTheSharpPartOfEachPlane()
        {
            using (Mat scene = Scene(MatType.CV_16UC1, new Scalar(10000), 65535))
            using (Mat leftBlurred = scene.Clone())
            using (Mat rightBlurred = scene.Clone())
            {
                var left = new Rect(0, 0, 200, 300);
                var right = new Rect(200, 0, 200, 300);
                // Both indexers return views into their images, so the blur writes into only one
                // half of each clone; each plane is therefore sharp on exactly one half.
                Cv2.GaussianBlur(scene[left], leftBlurred[left], new Size(15, 15), 0);
                Cv2.GaussianBlur(scene[right], rightBlurred[right], new Size(15, 15), 0);
                string output = Path.Combine(dir, "Flattened.tif");

                opencv.MergeFocusStack(new List<string> { Save("plane1.tif", leftBlurred), Save("plane2.tif", rightBlurred) }, output);

                using (Mat merged = Cv2.ImRead(output, ImreadModes.Unchanged))
                {
                    var all = new Rect(0, 0, 400, 300);
                    // The 16-bit depth must survive merging and saving as TIFF.
                    Assert.Equal(MatType.CV_16UC1, merged.Type());
                    // Taking the sharp half from each plane should bring the merged image much
                    // closer to the scene than either plane, within a quarter of each plane's own
                    // difference.
                    Assert.True(MeanDifference(scene, merged, all) < MeanDifference(scene, leftBlurred, all) / 4);
                    Assert.True(MeanDifference(scene, merged, all) < MeanDifference(scene, rightBlurred, all) / 4);
                }
            }
        }

        #endregion
    }
}
