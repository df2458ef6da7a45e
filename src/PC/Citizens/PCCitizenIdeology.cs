/*
 * Runtime wrapper around an ideology asset that reads the opposing ideology id from the asset's
 * data row.
 */
using IXRANEX;
namespace PC.Citizens
{
	public class PCCitizenIdeology : VMAssetInstance<PCCitizenIdeologyAsset, PCDataCitizenIdeologiesTuple, PCCitizenIdeology>
	{
		public string GetOpposingIdeologyId()
		{
			return base.Asset.Data.OpposingIdeology;
		}
	}
}
