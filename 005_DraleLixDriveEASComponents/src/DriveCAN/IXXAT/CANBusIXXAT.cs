/*
 * A CANBus whose constructor stores nothing and whose VirtualTransmit reports success without
 * sending.
 */
namespace DraleLix.Drive.EASComponents.DriveCAN.IXXAT
{
    class CANBusIXXAT : CANBus
    {
        public CANBusIXXAT(ICANNodeInfo canBusInfo)
        {
        }

        public override bool VirtualTransmit(CANFrame cObj)
        {
            return true;
        }


    }
}
