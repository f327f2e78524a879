namespace UsbReadOnlyGuard
{
    internal interface IServiceControlBackend
    {
        // Returns null when the service is absent.
        ServiceRecord Read(string serviceName);
        void Create(ServiceDefinition definition);
        // Waits for SERVICE_RUNNING.
        void Start(ServiceRecord expected);
        // Waits for SERVICE_STOPPED.
        void Stop(ServiceRecord expected);
        void Delete(ServiceRecord expected, ServiceDeletionCapability capability);
    }
}
