/*
 * Internal command numbers; UdpRegisterWifi and TcpQueryProductInfo share value 1, so converting 1
 * back cannot tell them apart.
 */
namespace TuyaSmart.Device
{
    internal enum TuyaDeviceCommand
    {
        UdpRegisterWifi = 1,
        TcpQueryProductInfo = 1,
        MqttStatus = 4,
        MqttCommand = 5,
        TcpCommand = 7,
        TcpStateChanged = 8,
        FirmwareUpgradeStatus = 9,
        TcpStatus = 10,
        CloudRemoval = 11,
        MqttFirmwareUpdate = 15,
        FirmwareUpdateStatus = 16,
        UDP = 19
    }
}
