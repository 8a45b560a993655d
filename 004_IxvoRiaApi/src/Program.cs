using IxvoRia.Api;

// All host setup happens in HostBootstrap.Build. Run blocks until the host shuts down.
HostBootstrap.Build(args).Run();
