// Stand-in for a script site (type 3) run by the app's Node.js runtime (NodeHost): a small HTTP
// server on 127.0.0.1:$PORT answering the same JSON VOD API as VodStub.cs, computed from the first
// site of ../data/vod.json (or the file named in VOD_DATA).
const http = require('http');
const fs = require('fs');
const path = require('path');

const data = JSON.parse(fs.readFileSync(process.env.VOD_DATA || path.join(__dirname, '..', 'data', 'vod.json'), 'utf8'));
const site = data.sites[0];
const size = site.pagesize || 20;

function page(items, pg, per) {
  return { page: pg, pagecount: Math.max(1, Math.ceil(items.length / per)), total: items.length, list: items.slice((pg - 1) * per, pg * per) };
}

// Lines are split by the app's line separator, the hidden string HX() ("HX" under the stand-in table).
function episodeIds(vod) {
  return (vod.vod_play_url || '').split('HX').flatMap(l => l.split('#')).map(e => e.split('$')).filter(p => p.length === 2).map(p => p[1]);
}

http.createServer((req, res) => {
  const q = new URL(req.url, 'http://127.0.0.1').searchParams;
  let status = 200, body;
  if (q.get('ac') === 'play') {
    const id = q.get('id') || '';
    if (site.list.some(v => episodeIds(v).includes(id))) body = { parse: 0, url: `http://127.0.0.1:${process.env.PORT}/media/${id}.m3u8`, header: { Referer: `http://127.0.0.1:${process.env.PORT}/` } };
    else status = 404;
  } else if (q.has('ids')) {
    const ids = q.get('ids').split(',');
    body = page(site.list.filter(v => ids.includes(v.vod_id)), 1, size);
  } else if (q.has('wd')) {
    body = page(site.list.filter(v => (v.vod_name || '').includes(q.get('wd'))), 1, 1000);
  } else if (q.has('t')) {
    let items = site.list.filter(v => v.type_id === q.get('t'));
    for (const [k, v] of Object.entries(q.get('f') ? JSON.parse(q.get('f')) : {})) items = items.filter(i => i[k] === v);
    body = page(items, Math.max(1, parseInt(q.get('pg')) || 1), size);
  } else {
    body = Object.assign(page(site.list, 1, size), { class: site.class, filters: site.filters });
  }
  res.writeHead(status, { 'Content-Type': 'application/json; charset=utf-8' });
  res.end(body ? JSON.stringify(body) : 'not found');
}).listen(process.env.PORT, '127.0.0.1');
