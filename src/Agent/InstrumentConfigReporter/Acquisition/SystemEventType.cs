/*
 * Event categories mixing levels such as Debug and Error with areas such as Acquisition and
 * DataAccess; None is zero, the default.
 */
namespace Agent.InstrumentConfigReporter.Acquisition
{
    public enum SystemEventType
    {
        None = 0,
        Debug,
        Information,
        Warning,
        Error,
        Trace,
        Acquisition,
        AcquisitionServiceError,
        AcquisitionQueue,
        AcquisitionStatus,
        DataAccess,
        ClientStatus,
        Exception,
        UserException,
        ServiceBundle,
        ShareFiles
    }
}
