/*
 * Runs raw SQL text over one SqlConnection that the constructor opens and every method shares, so
 * ChangeDatabase affects all later calls. The query methods never throw: they store the error
 * message in LastOperationResult and return a fallback (false, an empty string, 0, 0.0 or null).
 */
using Barcode.BLL;
using System;
using System.Data;
using System.Data.SqlClient;

namespace Starter.BLL
{
    public class Connection
    {
        SqlConnection Cnn;
        /// <summary>
        /// Successful calls do not clear a message left by an earlier failure.
        /// </summary>
        public string LastOperationResult { get; set; }
        string ConnectionString;
        public Connection(string cnnStr)
        {
            ConnectionString = cnnStr;
            Cnn = new SqlConnection(ConnectionString);
            Cnn.Open();
        }
        public bool Execute(string q)
        {

            SqlCommand cmd = new SqlCommand(q, Cnn);
            try
            {
                
                // Returns the number of affected rows, so a valid statement that changes nothing,
                // or a SELECT (which reports -1), returns false without setting
                // LastOperationResult.
                if (cmd.ExecuteNonQuery() > 0)
                    return true;
                else
                    return false;
            }
            catch (Exception error)
            {
                LastOperationResult = error.Message;
                return false;
            }

        }
        public void ChangeDatabase(string dbName)
        {
            Cnn.ChangeDatabase(dbName);
        }
        public string GetCurrentDatabase()
        {
            return Cnn.Database;
        }
        public string ExecuteScalarString(string q)
        {
            SqlCommand cmd = new SqlCommand(q, Cnn);
            try
            {
                // A NULL or non-string value fails the cast and returns the empty string, while a
                // query that returns no row gives null.
                return (string)cmd.ExecuteScalar();
            }
            catch (Exception error)
            {
                LastOperationResult = error.Message;
                return string.Empty;
            }
        }
        public int ExecuteScalarInt(string q)
        {
            SqlCommand cmd = new SqlCommand(q, Cnn);
            try
            {
                // Unboxing needs an exact int, so a bigint, decimal or NULL result is recorded as
                // an error and returns 0.
                return (int)cmd.ExecuteScalar();
            }
            catch (Exception error)
            {
                LastOperationResult = error.Message;
                return 0;
            }
        }
        public float ExecuteScalarFloat(string q)
        {
            SqlCommand cmd = new SqlCommand(q, Cnn);
            try
            {
                // Unboxing succeeds only for a SQL real; a SQL float arrives as a double and ends
                // here with 0.0.
                return (float)cmd.ExecuteScalar();
            }
            catch (Exception error)
            {
                LastOperationResult = error.Message;
                return 0.0F;
            }
        }
        public DataTable ExecuteDataTable(string q)
        {
            SqlDataAdapter sda = new SqlDataAdapter(q, Cnn);
            DataTable dt = new DataTable();

            try
            {
                sda.Fill(dt);
                return dt;
            }
            catch (Exception err)
            {
                LastOperationResult = err.Message;
                return null;
            }
        }
    }
}
