/*
 * Singleton facade that forwards HSMS log text to one Logger built from a module name. Initialize
 * must run before any other call, because the logger field starts as null. The buffer writers
 * render each byte as two uppercase hex digits, separated by spaces, between a prefix and an END
 * marker.
 */
using System;
using Aitex.Core.Util;
using SecsGem.Core.Log;

namespace SecsGem.Hsms.Core
{
    public class HsmsLogMamager : Singleton<HsmsLogMamager>
    {
        public void Initialize(string moduleName)
        {
            this.moduleName = moduleName;
            logger = new Logger(moduleName);
        }
        public void Info(string msg)
        {
            logger.Info(msg);
        }

        public void Warn(string msg)
        {
            logger.Warn(msg);
        }

        public void Error(string msg)
        {
            logger.Error(msg, null);
        }

        public void Error(string msg, Exception ex)
        {
            logger.Error(msg, ex);
        }


        public void Debug(string msg)
        {
            logger.Debug(msg);
        }


        public void WriteSendBuffer(byte[] buffer)
        {
            // For example, the bytes 0x00 and 0x1A are written as "#SEND# 00 1A END".
            logger.WriteBuffer($"#SEND# " + string.Join(" ", Array.ConvertAll(buffer, b => b.ToString("X2"))) + " END");
        }
        /// <summary>
        /// Uses the same hex format as the other buffer writers, but the caller's header replaces
        /// the fixed #RECV# prefix.
        /// </summary>
        public void WriteReceivedBuffer(string msgHeader, byte[] buffer)
        {
            logger.WriteBuffer($"{msgHeader} " + string.Join(" ", Array.ConvertAll(buffer, b => b.ToString("X2"))) + " END");
        }

        public void WriteReceivedBuffer(byte[] buffer)
        {
            logger.WriteBuffer($"#RECV# " + string.Join(" ", Array.ConvertAll(buffer, b => b.ToString("X2"))) + " END");
        }

        public void WriteEquipmentLog(string msg)
        {
            logger.WriteEquipmentInfo(msg);
        }

        public void WriteHostInfo(string msg)
        {
            logger.WritHostInfo(msg);
        }

        string moduleName = "HSMS";
        Logger logger = null;
    }
}
