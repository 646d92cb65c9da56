// The library's helpers that its files name without their namespaces.
global using FwuInterface;
global using UsbDeviceScannerInterface;
