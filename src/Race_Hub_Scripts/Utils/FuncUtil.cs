/*
 * Builds predicates that accept a communication thread only when its buffer header matches an
 * expected collection, sub-function and, optionally, sub-command.
 */
using System;
using QuavaVex.Services.DAO;
using QuavaVex.Services.DAO.DataObjects;
using Race_Hub_Scripts.SimSportsDevices.DataObjects.Pedals;

namespace Race_Hub_Scripts.Utils
{
    public static class FuncUtil
    {
        public static Func<CommunicationThread, bool> CreateUsbValidationFunc(DeviceCollection collection, PedalSubFunctions subFunction)
        {
            // Index 0 is not checked; index 1 must hold the collection and index 2 the
            // sub-function.
            return thread => thread.Buffer[1] == (byte)collection && thread.Buffer[2] == (byte)subFunction;
        }

        public static Func<CommunicationThread, bool> CreateUsbValidationFunc<TSub>(DeviceCollection collection, PedalSubFunctions subFunction, TSub subCommand) where TSub : struct, Enum
        {
            // Converted once, outside the lambda; Convert.ToByte throws if the enum value is above
            // 255.
            var subCommandByte = Convert.ToByte(subCommand);
            return thread => thread.Buffer[1] == (byte)collection && thread.Buffer[2] == (byte)subFunction && thread.Buffer[3] == subCommandByte;
        }
    }
}
