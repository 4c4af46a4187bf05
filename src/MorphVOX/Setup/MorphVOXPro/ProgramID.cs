/*
 * An enum of ten program identifiers, numbered from zero in order.
 */
namespace ZalriDor.Defines
{
	public enum ProgramID
	{
		P_MEX,
		P_MEXC,
		P_MEXP,
		P_MEXP4,
		P_MEXP_LIGHT,
		P_MEXJ_V2,
		P_MPS,
		P_PTG,
		P_SVS,
		P_TTV
	}
}
