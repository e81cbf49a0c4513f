/*
 * DICOM operation codes, with each request value below 0x8000 and NONE at zero.
 */
namespace WelroVo.Enums
{
    public enum DicomOperation
    {
		NONE = 0,
		C_STORE = 0x0001,
		C_GET = 0x0010,
		C_FIND = 0x0020,
		C_MOVE = 0x0021,
		C_ECHO = 0x0030,
		N_EVENT_REPORT = 0x0100,
		N_GET = 0x0110,
		N_SET = 0x0120,
		N_ACTION = 0x0130,
		N_CREATE = 0x0140,
		N_DELETE = 0x0150,
		C_CANCEL = 0x0FFF,

		/// <summary>
		/// Each response is its request with 0x8000 added, so C_FIND 0x0020 pairs with C_FIND_RSP
		/// 0x8020; C_CANCEL has no response member.
		/// </summary>
		C_STORE_RSP = 0x8001,
		C_GET_RSP = 0x8010,
		C_FIND_RSP = 0x8020,
		C_MOVE_RSP = 0x8021,
		C_ECHO_RSP = 0x8030,
		N_EVENT_REPORT_RSP = 0x8100,
		N_GET_RSP = 0x8110,
		N_SET_RSP = 0x8120,
		N_ACTION_RSP = 0x8130,
		N_CREATE_RSP = 0x8140,
		N_DELETE_RSP = 0x8150
	}
}
