using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Telvador.Log;

namespace Telvador
{
    public class ImageConvertor
    {
        static ImageConvertor imageConvertor;

        private ImageConvertor()
        {
            
        }

        public static ImageConvertor GetResourceConvertor()
        {
            if (imageConvertor == null) {
                imageConvertor = new ImageConvertor();
            }

            return imageConvertor;
        }

        public Brush ConvertStringToBrushObject(string imagePath)
        {
            // An empty path returns null. A null path throws inside the Uri constructor and also
            // returns null.
            if (imagePath == "") {
                return null;
            }

            try {
                ImageBrush imageBrush = new ImageBrush();
                System.Windows.Controls.Image image = new System.Windows.Controls.Image();
                // The Image control only carries the source. The BitmapImage is what the brush
                // uses.
                image.Source = new BitmapImage(new Uri(imagePath, UriKind.RelativeOrAbsolute));
                imageBrush.ImageSource = image.Source;
                return imageBrush;
            } catch (Exception e) {
                Console.WriteLine(e.Message);
                return null;
            }
        }

        public BitmapImage ConvertStringToLogoBitmapImage(string imagePath)
        {
            if (imagePath == "")
            {
                return null;
            }

            try {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole file during EndInit, and IgnoreImageCache forces a
                // fresh read. Together they let the file be replaced or deleted while the image
                // stays in use.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                image.UriSource = new Uri(imagePath, UriKind.RelativeOrAbsolute);
                image.EndInit();            //end to get a handle to source file
                // Freezing makes the image read-only, so it can be used from threads other than
                // the one that created it.
                image.Freeze();             //release the source file lock;

                return image;
            } catch (Exception) {
                return null;
            }
        }
    }
}
