/*
 * Contract for reporting an option value against a dataset, optionally logged.
 */
using WelroVo;

internal interface IDataSetNotifier
{
    void Notify(object option, string value, DicomDataSet dataSet, bool addToLog);
}
