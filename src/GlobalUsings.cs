// System.Data and Pelleren.DataAccess both hold a DataRow; the files that import both mean System.Data's.
// BizInstance.InsertAndUpdate.cs, the one file that means the model's, says so inside its namespace.
global using DataRow = System.Data.DataRow;
