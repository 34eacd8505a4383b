using System;

namespace RenroRo.Shared
{
    /// <summary>
    /// Maps a rectangle of the map onto an image of ImageWidth by ImageHeight pixels. Pixel rows
    /// run downwards, so north (MaxY) is the top row unless the Y axis is reversed; a reversed X
    /// axis puts MaxX in the left column.
    /// </summary>
    internal class ImageViewport
    {
        int imageWidth;
        int imageHeight;
        double minX;
        double minY;
        double maxX;
        double maxY;
        bool xReversed;
        bool yReversed;

        public ImageViewport(int width, int height, double xMin, double yMin, double xMax, double yMax, bool xReversed, bool yReversed)
        {
            imageWidth = width;
            imageHeight = height;
            minX = xMin;
            minY = yMin;
            maxX = xMax;
            maxY = yMax;
            this.xReversed = xReversed;
            this.yReversed = yReversed;
        }

        public int ImageWidth
        {
            get { return imageWidth; }
        }

        public int ImageHeight
        {
            get { return imageHeight; }
        }

        public double MinX
        {
            get { return minX; }
        }

        public double MinY
        {
            get { return minY; }
        }

        public double MaxX
        {
            get { return maxX; }
        }

        public double MaxY
        {
            get { return maxY; }
        }

        /// <summary>
        /// Map position of the image's top-left corner, pixel (0, 0).
        /// </summary>
        public double RasterTopLeftX
        {
            get { return xReversed ? maxX : minX; }
        }

        public double RasterTopLeftY
        {
            get { return yReversed ? minY : maxY; }
        }

        /// <summary>
        /// Map position of the image's bottom-left corner, pixel (0, ImageHeight).
        /// </summary>
        public double RasterBottomLeftX
        {
            get { return xReversed ? maxX : minX; }
        }

        public double RasterBottomLeftY
        {
            get { return yReversed ? maxY : minY; }
        }

        /// <summary>
        /// Turns a map position into a pixel position, in place. Positions outside the map
        /// rectangle give pixel positions outside the image.
        /// </summary>
        public void ConvertToBitmapCoordinates(ref double x, ref double y)
        {
            double column = (x - minX) / (maxX - minX) * imageWidth;
            double row = (maxY - y) / (maxY - minY) * imageHeight;
            if (xReversed)
                column = imageWidth - column;
            if (yReversed)
                row = imageHeight - row;
            x = column;
            y = row;
        }
    }
}
