using System;
using System.Collections.Generic;
using System.Linq;

using OpenCvSharp;

namespace Maps.Common.OpenCV
{
    public class OpenCV
    {
        #region Alignment

        /// <summary>
        /// Warps the second image into the first image's frame and overwrites the second file with
        /// the result. Throws InvalidOperationException naming both files when no transform can be
        /// found.
        /// </summary>
        public ImageOffset MatchFeatureAndOverwrite(string firstImageFile, string secondImageFile, int maxFeatures, int keepPercentage)
        {
            // Unchanged keeps the bit depth and channel count, so the rewritten file has the same
            // pixel type. The 8-bit gray copies exist only because ORB needs 8-bit input.
            using (Mat first = Cv2.ImRead(firstImageFile, ImreadModes.Unchanged))
            using (Mat second = Cv2.ImRead(secondImageFile, ImreadModes.Unchanged))
            using (Mat firstGray = ToGray8(first))
            using (Mat secondGray = ToGray8(second))
            using (ORB orb = ORB.Create(maxFeatures))
            using (Mat firstDescriptors = new Mat())
            using (Mat secondDescriptors = new Mat())
            using (BFMatcher matcher = new BFMatcher(NormTypes.Hamming))
            {
                orb.DetectAndCompute(firstGray, null, out KeyPoint[] firstKeyPoints, firstDescriptors);
                orb.DetectAndCompute(secondGray, null, out KeyPoint[] secondKeyPoints, secondDescriptors);

                // If either image has no descriptors, there are no matches, which leads to the
                // exception below.
                DMatch[] matches = firstDescriptors.Empty() || secondDescriptors.Empty()
                    ? new DMatch[0]
                    : matcher.Match(firstDescriptors, secondDescriptors);
                // Integer percentage of matches, best first. For example, 800 matches at 35 keeps
                // 280, and 5 matches keeps 1, which is too few to align.
                DMatch[] kept = matches.OrderBy(match => match.Distance)
                    .Take(matches.Length * keepPercentage / 100)
                    .ToArray();
                Point2f[] firstPoints = kept.Select(match => firstKeyPoints[match.QueryIdx].Pt).ToArray();
                Point2f[] secondPoints = kept.Select(match => secondKeyPoints[match.TrainIdx].Pt).ToArray();

                // At least two point pairs are needed for a rotation-translation-scale estimate.
                // An empty Mat stands for failure here, just as it does when estimation finds
                // nothing.
                using (Mat transform = kept.Length < 2
                    ? new Mat()
                    : Cv2.EstimateAffinePartial2D(InputArray.Create(firstPoints), InputArray.Create(secondPoints)))
                using (Mat aligned = new Mat())
                {
                    if (transform.Empty())
                    {
                        throw new InvalidOperationException($"Too few matching features to align '{secondImageFile}' to '{firstImageFile}'.");
                    }

                    // The transform maps first-image coordinates to second-image coordinates.
                    // WarpInverseMap uses it as the destination-to-source mapping, so the second
                    // image is resampled at the first image's size and position.
                    Cv2.WarpAffine(second, aligned, transform, first.Size(), InterpolationFlags.Linear | InterpolationFlags.WarpInverseMap);
                    Cv2.ImWrite(secondImageFile, aligned);

                    // atan2 of m10 over m00 cancels any uniform scale. For example, a 2° rotation
                    // at scale 1.1 still yields 2.
                    return new ImageOffset
                    {
                        XOffset = transform.At<double>(0, 2),
                        YOffset = transform.At<double>(1, 2),
                        ROffset = Math.Atan2(transform.At<double>(1, 0), transform.At<double>(0, 0)) * 180 / Math.PI
                    };
                }
            }
        }

        #endregion
        #region Focus Stacking

        /// <summary>
        /// For each pixel, keeps the value from the plane with the highest sharpness. The first
        /// plane seeds the result, and ties stay with the earlier plane because the comparison is
        /// strict. Compare needs every plane to be the same size as the first.
        /// </summary>
        public void MergeFocusStack(List<string> imageFiles, string outputFile)
        {
            using (Mat merged = new Mat())
            using (Mat bestSharpness = new Mat())
            {
                foreach (string imageFile in imageFiles)
                {
                    using (Mat image = Cv2.ImRead(imageFile, ImreadModes.Unchanged))
                    using (Mat sharpness = Sharpness(image))
                    using (Mat sharper = new Mat())
                    {
                        if (merged.Empty())
                        {
                            image.CopyTo(merged);
                            sharpness.CopyTo(bestSharpness);
                            continue;
                        }

                        // The mask is 255 where this plane is strictly sharper. The same mask
                        // updates both the image and the best sharpness, so they stay consistent.
                        Cv2.Compare(sharpness, bestSharpness, sharper, CmpTypes.GT);
                        image.CopyTo(merged, sharper);
                        sharpness.CopyTo(bestSharpness, sharper);
                    }
                }
                Cv2.ImWrite(outputFile, merged);
            }
        }

        #endregion
        #region Helpers

        private static Mat ToGray(Mat image)
        {
            Mat gray = new Mat();
            if (image.Channels() == 1)
                image.CopyTo(gray);
            else
                Cv2.CvtColor(image, gray, image.Channels() == 4 ? ColorConversionCodes.BGRA2GRAY : ColorConversionCodes.BGR2GRAY);
            return gray;
        }

        /// <summary>
        /// The min-max stretch uses the full 0..255 range. For example, 16-bit values from 1000 to
        /// 3000 map to 0 and 255, so dim or deep images still give ORB contrast.
        /// </summary>
        private static Mat ToGray8(Mat image)
        {
            using (Mat gray = ToGray(image))
            {
                Mat gray8 = new Mat();
                Cv2.Normalize(gray, gray8, 0, 255, NormTypes.MinMax, MatType.CV_8U);
                return gray8;
            }
        }

        // absolute Laplacian of the blurred grayscale image, averaged over a small window
        private static Mat Sharpness(Mat image)
        {
            using (Mat gray = ToGray(image))
            using (Mat blurred = new Mat())
            using (Mat laplacian = new Mat())
            {
                // Float keeps the Laplacian's negative values and avoids clipping 16-bit input.
                // The 3x3 blur damps pixel noise first.
                gray.ConvertTo(blurred, MatType.CV_32F);
                Cv2.GaussianBlur(blurred, blurred, new Size(3, 3), 0);
                Cv2.Laplacian(blurred, laplacian, MatType.CV_32F);
                Mat sharpness = Cv2.Abs(laplacian);
                // The wide blur spreads edge responses, so flat pixels next to sharp edges still
                // side with the sharp plane.
                Cv2.GaussianBlur(sharpness, sharpness, new Size(9, 9), 0);
                return sharpness;
            }
        }

        #endregion
    }
}
