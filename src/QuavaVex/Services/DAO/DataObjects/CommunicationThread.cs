/*
 * Wraps a reply buffer for validation callbacks; Buffer[0] holds the result code.
 */
namespace QuavaVex.Services.DAO.DataObjects
{
    public class CommunicationThread
    {
        public byte[] Buffer;
    }
}
