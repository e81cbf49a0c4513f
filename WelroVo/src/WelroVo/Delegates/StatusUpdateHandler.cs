/*
 * Progress callback that carries the dataset, its pixel request and a ProgressiveStatus.
 */
using WelroVo.Internal;
using WelroVo.Enums;

namespace WelroVo.Delegates
{
    public delegate void StatusUpdateHandler(DicomDataSet DataSet, PixelRequest Request, ProgressiveStatus Status);
}
