// Stand-in for the game's server's migration: it connects to MMU_DATABASE_URL, as the real one
// does before it changes anything (a wrong password, port or database name fails), and exits.
import pg from "pg";

const db = new pg.Client({ connectionString: process.env.MMU_DATABASE_URL });
await db.connect();
const { rows } = await db.query("SELECT current_database() AS name");
await db.end();
console.log("migrated " + rows[0].name + ": nothing to do");
