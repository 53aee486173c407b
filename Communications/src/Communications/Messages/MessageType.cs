/*
 * Byte-sized message kinds numbered in declaration order: FOLDER_CREATE is 1 and FOLDER_DELETE 2,
 * so inserting or reordering members shifts every later code.
 */
namespace Communications.Messages
{
    public enum MessageType : byte
    {
        FOLDER_CREATE = 1, FOLDER_DELETE, FOLDER_RENAME, FILE_DELETE, FILE_RENAME, FILE_UPLOAD, FILE_DOWNLOAD, GET_INFO,
        CLIPBOARD_TEXT, CLIPBOARD_IMAGE, CLIPBOARD_FILE, CLIPBOARD_SYNC_COMPLETE,
        CANCEL_TRANSFER, START_TRANSFER, COMPLETE_TRANSFER, CLOSE_HOST, CHECK_DUPLICATE, HOST_STARTED
    }
}
