// Namespaces that files import but take no type from. IxvoRia.Devices is the drivers' former
// namespace (its types now live in IxvoRia.Api.Drivers, e.g. Phd2Client in
// IxvoRia.Api.Drivers.Nina.Phd2); the INDIGO equipment types live in IxvoRia.Api.Drivers.Indigo.
// The declarations below only let those imports resolve.

namespace IxvoRia.Devices { }

namespace IxvoRia.Api.Drivers.Indigo.Equipment { }
