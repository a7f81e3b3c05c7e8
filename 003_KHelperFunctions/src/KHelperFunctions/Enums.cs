/*
 * Two enums; CUSTOM_FIELD_TYPE starts at 1, so INTEGER equals 2.
 */
namespace KHelperFunctions
{
    public enum CUSTOM_FIELD_TYPE { STRING = 1, INTEGER };

    public enum LockChatAcknowledgementType { DELIVERY = 0, NOTIFIED };
}
