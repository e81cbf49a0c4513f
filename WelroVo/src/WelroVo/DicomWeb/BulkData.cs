namespace WelroVo.DicomWeb
{
}
