/*
 * Carries the settings for one draw pass: target, transform matrix, final image rectangle, clip,
 * background colour, frame, index, downscale factor and pipeline steps. It also holds flags for
 * labels, image and mips. The intermediate image has the final area's size divided by the
 * downscale factor and its origin at zero. Offset moves the clip, the final area and the matrix by
 * the same amount so that all three stay aligned. Labels and image start shown, while mips start
 * off because the field keeps its default.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

using WelroVo;

namespace WelroVo.Internal
{
    internal class DrawParams
    {
        bool makemips;
        bool showlabels;
        internal bool MakeMips
        {
            get
            {
                return makemips;
            }
            set
            {
                makemips=value;
            }
        }

        internal bool ShowLabels
        {
            get
            {
                return this.showlabels;
            }
            set
            {
                this.showlabels = value;
            }
        }

        /// <summary>
        /// Set only by the constructor and never changed afterwards.
        /// </summary>
        readonly int index;
        internal int Index
        {
            get
            {
                return this.index;
            }
        }

        IDrawTarget target;
        internal IDrawTarget Target
        {
            get
            {
                return this.target;
            }
            set
            {
                this.target = value;
            }
        }

        PipelineSteps steps;
        internal PipelineSteps Pipeline
        {
            get
            {
                return this.steps;
            }
            set
            {
                this.steps = value;
            }
        }


        /// <summary>
        /// The reference is fixed, but the Matrix object itself is changed in place by Offset.
        /// </summary>
        readonly Matrix matrix;
        public Matrix Matrix
        {
            get
            {
                return this.matrix;
            }
        }

        Rectangle finalimagearea;
        public Rectangle FinalImageArea
        {
            get
            {
                return this.finalimagearea;
            }
            private set
            {
                finalimagearea = value;
            }
        }

        public Size IntermediateImageSize
        {
            get
            {
                // Divides each dimension and truncates toward zero. For example, an 801x600 final
                // area with DownScale 2 gives 400x300.
                return new Size((int)(FinalImageArea.Width / DownScale), (int)(FinalImageArea.Height / DownScale));
            }
        }

        public Rectangle IntermediateImageArea
        {
            get
            {
                // Has the same size as IntermediateImageSize, but it is placed at (0,0) rather
                // than at the final area's position.
                return new Rectangle(0, 0, (int)(FinalImageArea.Width / DownScale), (int)(FinalImageArea.Height / DownScale));
            }
        }

        Rectangle clip;
        public Rectangle Clip
        {
            get
            {
                return this.clip;
            }
            private set
            {
                this.clip = value;
            }
        }


        readonly Color backcolour;
        public Color Back
        {
            get
            {
                return this.backcolour;
            }
        }

        readonly int frametodraw;
        public int FrameToDraw
        {
            get
            {
                return this.frametodraw;
            }
        }

        /// <summary>
        /// Divisor that turns the final area's size into the intermediate size.
        /// </summary>
        readonly float downscale;
        public float DownScale
        {
            get
            {
                return this.downscale;
            }
        }

        bool showimage;
        public bool ShowImage
        {
            get
            {
                return this.showimage;
            }
            set
            {
                showimage = value;
            }
        }

        internal void Offset(int X, int Y)
        {

            // Only the position moves; width and height are kept.
            Clip = new Rectangle(Clip.X + X, Clip.Y + Y, Clip.Width, Clip.Height);
            FinalImageArea= new Rectangle(FinalImageArea.X + X, FinalImageArea.Y + Y, FinalImageArea.Width, FinalImageArea.Height);
            // Appending the translation applies it after the existing transform, so drawn output
            // shifts by (X, Y) in the same way as the clip and the area. The matrix is the object
            // passed to the constructor, so the caller sees this change too.
            Matrix.Translate(X, Y, MatrixOrder.Append);
        }

        /// <summary>
        /// Stores the matrix as given, without a copy. ShowLabels and ShowImage are then switched
        /// on.
        /// </summary>
        internal DrawParams(IDrawTarget G,Matrix m,Rectangle ImageArea,Rectangle Clip,Color Back,int FrameToDraw,int index,float downScale,PipelineSteps pipeline)
        {
            Target = G;
            matrix=m;
            FinalImageArea=ImageArea;
            this.Clip=Clip;
            backcolour=Back;
            frametodraw=FrameToDraw;
            this.index=index;
            downscale=downScale;
            Pipeline=pipeline;
            ShowLabels = true;
            ShowImage = true;
        }
    }
}
