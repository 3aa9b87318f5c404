/*
 * Crops, resizes and inspects image files with System.Drawing, reading from an input path and
 * writing to an output path. Each constructor fills only some settings: unset width, height and
 * quality stay 0 and the output path stays null. The caller must therefore pick the overload that
 * supplies what the chosen method reads. Each method opens the input file in its own using block
 * and rethrows any failure.
 */
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Linq;
using System;

namespace Zennotec.Common
{
    public class PhotoGenerator
    {
        private readonly string _inputFile;
        private readonly string _outputFile;
        private readonly int _width;
        private readonly int _height;
        private readonly int _quality;

        /// <summary>
        /// Enough only for IsPhotoSquare, which reads just the input file.
        /// </summary>
        public PhotoGenerator(string inputFile)
        {
            _inputFile = inputFile;
        }


        public PhotoGenerator(string inputFile, int width, int height)
        {
            _inputFile = inputFile;
            _width = width;
            _height = height;
     
        }

        public PhotoGenerator(string inputFile, string outputFile, int width, int height)
        {
            _inputFile = inputFile;
            _outputFile = outputFile;
            _width = width;
            _height = height;
        }

        public PhotoGenerator(string inputFile, string outputFile, int width, int height, int quality)
        {
            _inputFile = inputFile;
            _outputFile = outputFile;
            _width = width;
            _height = height;
            _quality = quality;
        }


        /// <summary>
        /// Copies the _width by _height pixel region whose top-left corner is (x, y) onto a new
        /// bitmap of the same size, so the copied pixels are not scaled.
        /// </summary>
        public void CropPhoto(int x, int y)
        {
            try
            {
                using (var image = Image.FromFile(_inputFile))
                {
                    // crop image -- the srcRect parameter is used to crop image.
                    using (var croppedBitmap = new Bitmap(_width, _height))
                    {
                        // Copies the source's DPI into the cropped bitmap.
                        croppedBitmap.SetResolution(image.HorizontalResolution, image.VerticalResolution);

                        using (var g = Graphics.FromImage(croppedBitmap))
                        {
                            g.SmoothingMode = SmoothingMode.AntiAlias;
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.PixelOffsetMode = PixelOffsetMode.HighQuality;

                            g.DrawImage(image, new Rectangle(0, 0, _width, _height), x, y, _width, _height, GraphicsUnit.Pixel);

                            var memStream = new MemoryStream();

                            // Encodes the crop into memory in the source's format, then reloads
                            // those bytes as an image and saves that to the output path in the
                            // same format.
                            croppedBitmap.Save(memStream, image.RawFormat);

                            var imgData = memStream.GetBuffer();

                            using (var ms = new MemoryStream(imgData, 0, imgData.Length))
                            {
                                ms.Write(imgData, 0, imgData.Length);

                                using (var newImg = Image.FromStream(ms, true))
                                {
                                    newImg.Save(_outputFile, newImg.RawFormat);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Compares pixel dimensions only, opening and releasing the file on each call.
        /// </summary>
        public bool IsPhotoSquare()
        {
            var isSquare = false;

            try
            {
                using (var image = Image.FromFile(_inputFile))
                {
                    if (image.Width == image.Height)
                    {
                        isSquare = true;
                    }
                }

                return isSquare;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Shrinks an image that exceeds the _width by _height box until it fits, keeps its aspect
        /// ratio, and saves it as JPEG at _quality. An image that already fits in both dimensions
        /// is copied byte for byte, overwriting any existing output.
        /// </summary>
        public void CreateThumbnail()
        {
            var newWidth = _width;

            try
            {
                using (var image = Image.FromFile(_inputFile))
                {
                    // Two half-turns leave the pixels in their original orientation.
                    image.RotateFlip(RotateFlipType.Rotate180FlipNone);
                    image.RotateFlip(RotateFlipType.Rotate180FlipNone);

                    if (image.Width > _width || image.Height > _height)
                    {
                        if (image.Width < _width)
                            newWidth = image.Width;

                        // Integer arithmetic truncates. Example with a 200 by 300 box: an 800×600
                        // image becomes 200×150. A 400×1200 image first gets height 600, which is
                        // too tall, so it is resized by height to 100×300.
                        int newHeight = image.Height * newWidth / image.Width;

                        if (newHeight > _height)
                        {
                            // Resize with height instead  
                            newWidth = image.Width * _height / image.Height;
                            newHeight = _height;
                        }

                        using (var newImage = new Bitmap(newWidth, newHeight))
                        {
                            using (var gr = Graphics.FromImage(newImage))
                            {
                                gr.CompositingQuality = CompositingQuality.HighQuality;
                                gr.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                gr.SmoothingMode = SmoothingMode.HighQuality;
                                gr.DrawImage(image, 0, 0, newImage.Width, newImage.Height);
                            }

                            // The range check runs only on the resize path, after drawing; the
                            // copy path never reads _quality, and an unset quality of 0 passes.
                            if (_quality < 0 || _quality > 100)
                            {
                                string exceptionMessage = string.Format("The photo quality value must be set between 0 and 100.  0 is the lowest quality setting (and smallest image size) while 100 is the highest quality and largest image size.", _quality);
                                throw new System.Exception(exceptionMessage);
                            }

                            var qualityParam = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, _quality);
                            var mimeTypeKey = "image/jpeg";
                            // The output is JPEG-encoded whatever extension the output path
                            // carries.
                            var jpegEncoder = ImageCodecInfo.GetImageEncoders().Where(i => i.MimeType.Equals(mimeTypeKey)).FirstOrDefault();
                            var encoderParams = new EncoderParameters(1);
                            encoderParams.Param[0] = qualityParam;

                            newImage.Save(_outputFile, jpegEncoder, encoderParams);


                        }
                    }
                    else
                    {
                        File.Copy(_inputFile, _outputFile, true);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }
    }
}
