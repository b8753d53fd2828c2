/*
 * Defines the SQLite database file and its two tables, model and logs, through Android's
 * open-helper lifecycle. Any version change, up or down, drops both tables and recreates them, so
 * stored models and logs are lost.
 */
using Android.Content;
using Android.Database.Sqlite;

namespace talraRel.Android
{
    public class SurveyDbHelper : SQLiteOpenHelper
    {
        /// <summary>
        /// Raising this runs OnUpgrade on existing installs, which wipes all stored data.
        /// </summary>
        public const int DatabaseVersion = 2;
        public const string Database = "ISurvey.db";

        public SurveyDbHelper(Context context)
            : base(context, name: Database, factory: null, version: DatabaseVersion) { }

        public override void OnCreate(SQLiteDatabase db)
        {
            db.ExecSQL("CREATE TABLE model (" +
                "_id INTEGER PRIMARY KEY," +
                "model_identifier TEXT," +
                "model_content TEXT)");

            db.ExecSQL("CREATE TABLE logs (" +
                "_id INTEGER PRIMARY KEY," +
                "log_ticks INTEGER," +
                "log_content TEXT)");
        }

        public override void OnUpgrade(SQLiteDatabase db, int oldVersion, int newVersion)
        {
            // Drop Older tables
            db.ExecSQL("DROP TABLE IF EXISTS model");
            db.ExecSQL("DROP TABLE IF EXISTS logs");

            // Create new tables
            this.OnCreate(db);
        }

        public override void OnDowngrade(SQLiteDatabase db, int oldVersion, int newVersion)
        {
            // A downgrade takes the same drop-and-recreate path as an upgrade.
            this.OnUpgrade(db, oldVersion, newVersion);
        }
    }
}
