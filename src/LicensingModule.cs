/*
 * Registers the license provider and the license info provider in Autofac as single shared
 * instances.
 */
using Autofac;

internal class LicensingModule
    : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<EncryptedLicenseProvider>().SingleInstance();
        builder.RegisterType<LicenseInfoProvider>().As<ILicenseInfoProvider>().SingleInstance();
    }
}
