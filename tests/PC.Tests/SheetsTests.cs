using System;
using System.IO;
using IXRANEX.Sheets;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PC.Tests
{
    public class SheetsTests
    {
        private static PCDataBuildingCategoriesSheet LoadCategories(string tsv)
        {
            string folder = Path.Combine(Path.GetTempPath(), "pc-sheets-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "BuildingCategories.tsv"), tsv);
            VMGoogleSheetsManager.SetTSVFilePath(folder);

            PCDataBuildingCategoriesSheet sheet = ScriptableObject.CreateInstance<PCDataBuildingCategoriesSheet>();
            sheet.WorksheetName = "BuildingCategories";
            sheet.TryLoad();
            Directory.Delete(folder, true);
            return sheet;
        }

        [Fact]
        public void SheetLoadsOneTupleARowWithItsValues()
        {
            PCDataBuildingCategoriesSheet sheet = LoadCategories("ID\tName\tUICategoryIndex\nHousing\tHouses\t2\nFood\tFarms\t5\n");

            Assert.Equal(2, sheet.DataArray.Length);
            Assert.Equal("Housing", sheet.DataArray[0].ID);
            Assert.Equal("Houses", sheet.DataArray[0].Name);
            Assert.Equal(5, sheet.DataArray[1].UICategoryIndex);
        }

        [Fact]
        public void AssetSetHoldsOneAssetARowFoundById()
        {
            string folder = Path.Combine(Path.GetTempPath(), "pc-sheets-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "Buildings.tsv"), "ID\tName\nWarehouse\tStore\nSawmill\tMill\n");
            VMGoogleSheetsManager.SetTSVFilePath(folder);
            PCDataBuildingsSheet sheet = ScriptableObject.CreateInstance<PCDataBuildingsSheet>();
            sheet.WorksheetName = "Buildings";
            PCBuildingsAssetSet assetSet = ScriptableObject.CreateInstance<PCBuildingsAssetSet>();
            assetSet.Data = sheet;

            bool refreshed = assetSet.RefreshDataSetWithAssets();
            Directory.Delete(folder, true);

            Assert.True(refreshed);

            Assert.Equal(2, assetSet.GetAssets().Count);
            Assert.Equal("Mill", assetSet.GetCategory("Sawmill").Data.Name);
            Assert.Null(assetSet.GetCategory("Tower"));
        }
    }
}
