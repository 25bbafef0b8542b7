// Her istek {id, method, params} olarak PosBridge'e gider; cevap ayni id ile doner.
let nextId = 1;
const waiting = {};
window.chrome.webview.addEventListener('message', ev => {
  const reply = JSON.parse(ev.data);
  const done = waiting[reply.id];
  delete waiting[reply.id];
  if (done) done(reply);
});
function call(method, params) {
  const id = nextId++;
  return new Promise(resolve => {
    waiting[id] = resolve;
    window.chrome.webview.postMessage(JSON.stringify({ id, method, params }));
  });
}
