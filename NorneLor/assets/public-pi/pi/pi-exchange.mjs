// Exchange of the PI draft with the account: pull reads the account copy, push uploads the draft
// in chunks through the paused bridge.
import { request } from "../integration/pi-transport.mjs";
import { read, write } from "./legacy-pi-storage.mjs";
export async function pull(account) {
  const head = await request("request", Object.assign({ payload: { action: "read" } }, account));
  if (head.data != null) write(head.data);
  return head;
}
export async function push(account) {
  const text = read(), head = await request("request", Object.assign({ payload: { action: "head" } }, account));
  await request("request", Object.assign({ payload: { action: "begin", base_revision: head.revision } }, account));
  for (let i = 0; i * 65536 < text.length || i === 0; i++)
    await request("request", Object.assign({ payload: { action: "chunk", index: i, data: text.substr(i * 65536, 65536) } }, account));
  return request("request", Object.assign({ payload: { action: "commit" } }, account));
}
