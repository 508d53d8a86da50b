using System;
using System.Drawing;
using System.Windows.Forms;

namespace SAMPLauncher
{
    /// <summary>
    /// A flat button whose image is drawn at ImageWidth x ImageHeight and placed by ImageLayoutX
    /// ("Left", "Center", "Right") and ImageLayoutY ("Top", "Center", "Bottom").
    /// </summary>
    public class ActionButton : Button
    {
        public string ImageLayoutX { get; set; } = "Center";
        public string ImageLayoutY { get; set; } = "Center";
        public int ImageWidth { get; set; }
        public int ImageHeight { get; set; }

        public ActionButton()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Cursor = Cursors.Hand;
            TextImageRelation = TextImageRelation.ImageBeforeText;
        }

        protected override void OnCreateControl()
        {
            base.OnCreateControl();
            if (Image != null && ImageWidth > 0 && ImageHeight > 0)
                Image = new Bitmap(Image, ImageWidth, ImageHeight);

            string y = ImageLayoutY == "Center" ? "Middle" : ImageLayoutY;
            if (Enum.TryParse(y + ImageLayoutX, out ContentAlignment align))
                ImageAlign = align;
        }
    }
}
