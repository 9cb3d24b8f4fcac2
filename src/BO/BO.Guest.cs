/*
 * Reads guest dive log entries from a Jet (Access) database and returns them as divelog objects.
 * GetDivelogs builds the connection string from the ini file and database password held by the
 * base class, then reads the centre ID and dive base from TB_Settings. Next it loads the non-staff
 * dive rows in the time window, filtered by guest. Any guest without a web password gets one from
 * ForgeWebPassword, which is saved to CLIENTI before each row is mapped by Divelog_RecordToObject.
 * On any failure the error is recorded in the base class fields and null is returned.
 */
using TALVONIADataModel.api;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace BO
{
    /// <summary>
    /// Hidden from COM clients; callers use it from .NET only.
    /// </summary>
    [ComVisible(false)]
    public class Guest : MiroRio.BaseClass
    {
        /// <summary>
        /// The ini file path and database password go to the base class, and GetDivelogs reads them
        /// back through TALVONIAAppIniFile and NTLDBPassword.
        /// </summary>
        public Guest(string TALVONIAAppIniFile, string NTLDBPassword) : base(TALVONIAAppIniFile, NTLDBPassword) { }


        /// <summary>
        /// Returns null rather than throwing on any error, with the detail in LastErrorText and
        /// LastErrorTech. A non-zero guestID filters by client ID. Otherwise a non-empty
        /// WebPassword filters by password. With neither, every guest's dives in the window are
        /// returned.
        /// </summary>
        public List<divelog> GetDivelogs(DateTime dtStart, DateTime dtEnd, int guestID = 0, string WebPassword = "")
        {
            List<divelog> oDivelogs = new List<divelog>();
            string wpassw = String.Empty;

            MiroRio.IniFile oIni = new MiroRio.IniFile(TALVONIAAppIniFile);
            // The database file path comes from the ini file, and the password clause is added
            // only when one is configured.
            string cString = @"Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + oIni.Read("DB1", "ApplMain") + ";";
            if (NTLDBPassword != "")
            {
                cString += @"Jet OLEDB:Database Password=" + NTLDBPassword + ";";
            }

            OleDbConnection oConn = new OleDbConnection(cString);
            try
            {
                oConn.Open();

                #region Get DCID and diveBase
                string diveBase = String.Empty;
                byte dcid = 0;
                try
                {
                    string sql = "SELECT DCID, WSAPI_Divebase FROM TB_Settings";
                    using (OleDbCommand cmd = new OleDbCommand(sql, oConn))
                    {
                        OleDbDataReader dr = cmd.ExecuteReader();
                        // Only the first TB_Settings row is read. With no row, diveBase stays
                        // empty and the check below throws.
                        if (dr.Read())
                        {
                            dcid = dr.GetByte(0);
                            diveBase = MiroRio.Utils.xToString(dr.GetString(1));
                        }
                        dr.Close();
                    }
                }
                catch (Exception)
                {
                    // The original exception is replaced by this message, and the outer catch
                    // turns it into a null result.
                    throw new Exception(@"can't read [diveBase] from TB_Settings");
                }

                if (string.IsNullOrEmpty(diveBase)) throw new Exception(@"[diveBase] configuration value is empty");
                #endregion

                DataTable oDT = new DataTable();
                string sql_GetDivelogs;
                // The IIf picks the current check-in record when the guest is checked in, else the
                // last one. The inner joins drop dives lacking a client, site or staff row. The
                // window is exclusive of dtStart and inclusive of dtEnd.
                sql_GetDivelogs = @"SELECT DIVESDTT.TS, DIVESDTT.ID, CLIENTI.ID AS IDCli, DIVESDTT.rifDive AS IDDive, CLIENTI.SrcID 
                        , IIf([CLIENTI].[ischeckedin]=True,[CLIENTICK].[dtin],[CLIENTICK_1].[dtin]) AS dtCkin, IIf([CLIENTI].[ischeckedin]=True,[CLIENTICK].[dtout],[CLIENTICK_1].[dtout]) AS dtCkout
                        , DIVES.dt, DIVESDTT.ndive, TB_DiveSites.descr AS site, Trim([STAFF].[nickname]) AS guide, LISTINO.descr AS course
                        , DIVESDTT.profmax, DIVESDTT.bot, DIVESDTT.air, CLIENTI.WebPassword, CLIENTI.cognome, CLIENTI.nome, Trim([CLIENTI].[cognome] & ' ' & [CLIENTI].[nome]) AS guestName
                    FROM (((((((DIVESDTT INNER JOIN DIVES ON DIVESDTT.rifDive = DIVES.ID) 
                        INNER JOIN CLIENTI ON DIVESDTT.rifcli = CLIENTI.ID) 
                        INNER JOIN TB_DiveSites ON DIVESDTT.rifSite = TB_DiveSites.ID) 
                        INNER JOIN CLIENTI AS STAFF ON DIVESDTT.rifstaff = STAFF.ID) 
                        LEFT JOIN ATTIVITA AS CORSI ON DIVESDTT.rifcorso = CORSI.ID) 
                        LEFT JOIN LISTINO ON CORSI.riflistino = LISTINO.ID) 
                        LEFT JOIN CLIENTICK ON CLIENTI.rifcheckin = CLIENTICK.ID) 
                        LEFT JOIN CLIENTICK AS CLIENTICK_1 ON CLIENTI.riflastckin = CLIENTICK_1.ID
                    WHERE DIVESDTT.TS > @dtStart And DIVESDTT.TS <= @dtEnd And DIVESDTT.isStaff = False";

                if (guestID != 0)
                {
                    sql_GetDivelogs += @" And CLIENTI.ID = @guestID";
                }
                else if (WebPassword != string.Empty)
                {
                    sql_GetDivelogs += @" And CLIENTI.WebPassword = @WebPassword";
                }
                // The ordering keeps each guest's dives together by date, dive and dive number.
                sql_GetDivelogs += @" ORDER BY DIVESDTT.rifcli, DIVES.dt, DIVESDTT.rifDive, DIVESDTT.ndive";

                // One update command is prepared and reused, with its two positional values
                // overwritten for each guest that needs a password.
                OleDbCommand oCmd = new OleDbCommand(@"UPDATE CLIENTI SET WebPassword = ? WHERE ID = ?", oConn);
                oCmd.Parameters.AddWithValue("WebPassword", String.Empty);
                oCmd.Parameters.AddWithValue("ID", 0);

                using (oCmd)
                using (OleDbCommand oCmd1 = new OleDbCommand(sql_GetDivelogs, oConn))
                {
                    // OleDb binds parameters by position, not name, so these Add calls must follow
                    // the placeholder order in the SQL: dtStart, dtEnd, then the single optional
                    // filter.
                    oCmd1.Parameters.AddWithValue(@"@dtStart", MiroRio.Utils.DateTimeStripMilliseconds(dtStart));
                    oCmd1.Parameters.AddWithValue(@"@dtEnd", MiroRio.Utils.DateTimeStripMilliseconds(dtEnd));
                    if (sql_GetDivelogs.Contains(@"@guestID"))
                    {
                        oCmd1.Parameters.AddWithValue(@"@guestID", guestID.ToString());
                    }
                    if (sql_GetDivelogs.Contains(@"@WebPassword"))
                    {
                        oCmd1.Parameters.AddWithValue(@"@WebPassword", WebPassword);
                    }

                    using (OleDbDataAdapter lda = new OleDbDataAdapter(oCmd1))
                    {
                        lda.Fill(oDT);
                    }

                    foreach (DataRow dr in oDT.Rows)
                    {
                        if (MiroRio.Converters.DBToString(dr["WebPassword"], "") == String.Empty)
                        {
                            // Generated only when the stored password is empty, so existing
                            // passwords are never replaced.
                            wpassw = ForgeWebPassword(MiroRio.Converters.DBToString(dr["cognome"], ""), MiroRio.Converters.DBToString(dr["nome"], ""), dcid, Convert.ToInt32(dr["IDcli"]));
                            oCmd.Parameters[0].Value = wpassw;
                            oCmd.Parameters[1].Value = Convert.ToInt32(dr["IDcli"]);
                            oCmd.ExecuteNonQuery();
                            // The new password is copied to every row of the same guest. Later
                            // rows then see it as set and don't generate and save a different one,
                            // which would leave earlier divelogs carrying a stale password.
                            foreach (DataRow same in oDT.Rows) if (same["IDcli"].Equals(dr["IDcli"])) same["WebPassword"] = wpassw;
                        }

                        oDivelogs.Add(Divelog_RecordToObject(dr, diveBase, dcid));
                    }
                }
            }
            catch (Exception ex)
            {
                LastErrorText = "internal error";
                LastErrorTech = ex.Message;
                return null;
            }
            finally
            {
                // Runs on the null-returning error path too, so the connection is closed either
                // way.
                if (oConn.State != ConnectionState.Closed)
                {
                    oConn.Close();
                }
            }

            return oDivelogs;

        }

        /// <summary>
        /// The row ID is combined with the centre's dcid through MakeID. The course can be DBNull
        /// because of its left joins.
        /// </summary>
        private divelog Divelog_RecordToObject(DataRow dr, string diveBase, byte dcid)
        {
            return new divelog
            {
                ID = MiroRio.Utils.MakeID(MiroRio.Utils.xToInt(dr["ID"], 0), dcid),
                dtCkin = MiroRio.Utils.xToDate(dr["dtCkin"], null),
                dtCkout = MiroRio.Utils.xToDate(dr["dtCkout"], null),
                dt = MiroRio.Utils.xToDate(dr["dt"], null),
                nDive = MiroRio.Utils.xToInt(dr["ndive"], 0),
                IDDive = MiroRio.Utils.xToInt(dr["IDDive"], 0),
                site = MiroRio.Utils.xToString(dr["site"]),
                guide = MiroRio.Utils.xToString(dr["guide"]),
                course = MiroRio.Utils.xToString(dr["course"]),
                profmax = MiroRio.Utils.xToDecimal(dr["profmax"], 0m),
                bot = MiroRio.Utils.xToInt(dr["bot"], 0),
                air = MiroRio.Utils.xToInt(dr["air"], 0),
                webPassword = MiroRio.Utils.xToString(dr["WebPassword"]),
                guestName = MiroRio.Utils.xToString(dr["guestName"]),
                guestSrcID = MiroRio.Utils.xToString(dr["SrcID"]),
                diveBase = diveBase,
                TS = MiroRio.Utils.xToDate(dr["TS"], null)
            };
        }

        /// <summary>
        /// For example, nome "Anna" and cognome "De Rossi" give "A" + "DeRossi" = "ADeRossi" (8
        /// characters), then 7 random characters, and finally "ADEROSSI…" after ToUpper. With both
        /// names empty, all 15 characters are random.
        /// </summary>
        private string ForgeWebPassword(string cognome, string nome, int dcid, int IDcli)
        {
            string retval = String.Empty;

            if (!String.IsNullOrEmpty(cognome) && !String.IsNullOrEmpty(nome))
            {
                retval += nome.Substring(0, 1) + cognome.Replace(" ", "");
            }
            else if (!String.IsNullOrEmpty(cognome))
            {
                retval += cognome.Replace(" ", "");
            }
            else if (!String.IsNullOrEmpty(nome))
            {
                retval += nome.Replace(" ", "");
            }
            retval = retval.Replace(" ", ""); //strip spaces
            // The cap of 9 leaves at least 6 random characters.
            if (retval.Length > 9)
            {
                retval = retval.Substring(0, 9);
            }
            // The rest, up to 15 characters, is random: the name, the centre and the ID don't give it.
            byte[] rnd = new byte[15 - retval.Length];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(rnd);
            // The alphabet has 32 symbols and 256 is a multiple of 32, so b % 32 picks each symbol
            // equally often.
            foreach (byte b in rnd) retval += "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[b % 32];
            if (retval.Length > 15)
            {
                retval = retval.Substring(0, 15);
            }
            return retval.ToUpper();
        }

    }
}
