// Native side of the PI editor: learns the account from the bridge, releases the gate, and
// pauses the editor while the draft is exchanged with the account.
import { request } from "./integration/pi-transport.mjs";
import { pull, push } from "./pi/pi-exchange.mjs";
const hello = await request("hello", {});
const account = { accountId: hello.accountId, epoch: hello.epoch };
async function paused(run) { await request("pause", account); try { return await run(); } finally { await request("resume", account); } }
await paused(() => pull(account));
window.BLY_PUBLIC_PI_GATE.owned(account);
window.BLY_PI_SYNC = () => paused(() => push(account));
