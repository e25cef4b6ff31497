// Stand-in for SAP Business One's DI API (SAPbobsCOM), which can't be had here: only the members
// that src/Program.cs calls. The company database that SAP keeps on HANA is a real PostgreSQL
// database here (stubs/owor.sql, stubs/pgstart.sh). It is no licence server and contacts none;
// there is no B1 user sign-in beyond the database's own password check.
using System;
using System.Collections.Generic;
using Npgsql;

namespace SAPbobsCOM
{
    /// <summary>
    /// The members here take the default values 0 and 1, whereas in the DI API each one carries its
    /// Business One object type number.
    /// </summary>
    public enum BoObjectTypes
    {
        oProductionOrders,
        BoRecordset
    }

    // In the order of the OWOR."Status" letters in Company.StatusLetters.
    public enum BoProductionOrderStatusEnum
    {
        boposPlanned,
        boposReleased,
        boposClosed,
        boposCancelled
    }

    public enum BoDataServerTypes
    {
        dst_HANADB
    }

    public enum BoSuppLangs
    {
        ln_English
    }

    public class Company
    {
        internal const string StatusLetters = "PRLC";

        private int lastErrorCode;
        private string lastErrorMessage = "";

        public string Server { get; set; }
        public string LicenseServer { get; set; }
        public string SLDServer { get; set; }
        public string CompanyDB { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string DbUserName { get; set; }
        public string DbPassword { get; set; }
        public BoDataServerTypes DbServerType { get; set; }
        public BoSuppLangs language { get; set; }

        internal NpgsqlConnection Connection { get; private set; }

        public bool Connected
        {
            get { return Connection != null; }
        }

        // Server is host:port of the PostgreSQL server.
        public int Connect()
        {
            var hostPort = (Server ?? "").Split(':');
            var builder = new NpgsqlConnectionStringBuilder
            {
                Host = hostPort[0],
                Port = hostPort.Length > 1 ? int.Parse(hostPort[1]) : 5432,
                Database = CompanyDB,
                Username = DbUserName,
                Password = DbPassword
            };
            var connection = new NpgsqlConnection(builder.ConnectionString);
            try
            {
                connection.Open();
            }
            catch (Exception ex)
            {
                connection.Dispose();
                return SetError(-1, ex.Message);
            }

            Connection = connection;
            return 0;
        }

        public void Disconnect()
        {
            Connection.Dispose();
            Connection = null;
        }

        public void GetLastError(out int errCode, out string errMsg)
        {
            errCode = lastErrorCode;
            errMsg = lastErrorMessage;
        }

        public object GetBusinessObject(BoObjectTypes objectType)
        {
            if (objectType == BoObjectTypes.oProductionOrders) return new ProductionOrders(this);
            return new Recordset(this);
        }

        internal int SetError(int errCode, string errMsg)
        {
            lastErrorCode = errCode;
            lastErrorMessage = errMsg;
            return errCode;
        }
    }

    public class CompanyClass : Company
    {
    }

    public class ProductionOrders
    {
        private readonly Company company;
        private int docEntry;
        private BoProductionOrderStatusEnum storedStatus;

        internal ProductionOrders(Company company)
        {
            this.company = company;
        }

        public BoProductionOrderStatusEnum ProductionOrderStatus { get; set; }

        public bool GetByKey(int key)
        {
            using (var command = new NpgsqlCommand("SELECT \"Status\" FROM \"OWOR\" WHERE \"DocEntry\" = @docEntry", company.Connection))
            {
                command.Parameters.AddWithValue("docEntry", key);
                var status = command.ExecuteScalar();
                if (status == null) return false;
                docEntry = key;
                storedStatus = (BoProductionOrderStatusEnum)Company.StatusLetters.IndexOf(Convert.ToString(status));
                ProductionOrderStatus = storedStatus;
                return true;
            }
        }

        public int Update()
        {
            if (ProductionOrderStatus != storedStatus &&
                (storedStatus == BoProductionOrderStatusEnum.boposClosed || storedStatus == BoProductionOrderStatusEnum.boposCancelled))
            {
                return company.SetError(-2, "La orden de produccion " + docEntry + " esta cerrada o cancelada y no se puede cambiar");
            }

            using (var command = new NpgsqlCommand("UPDATE \"OWOR\" SET \"Status\" = @status WHERE \"DocEntry\" = @docEntry", company.Connection))
            {
                command.Parameters.AddWithValue("status", Company.StatusLetters[(int)ProductionOrderStatus].ToString());
                command.Parameters.AddWithValue("docEntry", docEntry);
                command.ExecuteNonQuery();
            }

            storedStatus = ProductionOrderStatus;
            return 0;
        }
    }

    public class Recordset
    {
        private readonly Company company;
        private Dictionary<string, object> row;

        internal Recordset(Company company)
        {
            this.company = company;
        }

        // Only the first row is kept: the program reads no further.
        public bool EoF
        {
            get { return row == null; }
        }

        public Fields Fields
        {
            get { return new Fields(row); }
        }

        public void DoQuery(string queryStr)
        {
            row = null;
            using (var command = new NpgsqlCommand(queryStr, company.Connection))
            using (var reader = command.ExecuteReader())
            {
                if (!reader.Read()) return;
                row = new Dictionary<string, object>();
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    row[reader.GetName(i)] = reader.GetValue(i);
                }
            }
        }
    }

    public class Fields
    {
        private readonly Dictionary<string, object> row;

        internal Fields(Dictionary<string, object> row)
        {
            this.row = row;
        }

        public Field Item(object index)
        {
            // The index is always looked up as a column name, so an integer gives the column whose
            // name is its digits and not the column at that position, as the DI API would; an
            // unknown name throws KeyNotFoundException.
            return new Field(row[Convert.ToString(index)]);
        }
    }

    public class Field
    {
        internal Field(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }
}
