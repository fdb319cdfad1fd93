// The Radio tab on the record player's screen, beside the game's Records tab. RadioPage puts it in
// after window.__slradioWords; it sends what PageCommand.Parse reads and shows what RadioView writes.
(function () {
  if (window.__slradio) { window.__slradio.label(); window.slmod.send('slmod|radio|ready'); return; }
  var E = encodeURIComponent, tabs = document.getElementById('tabs'), records = document.getElementById('records'),
    recordsTab = document.getElementById('recordsTab'), radioTab = document.createElement('button'), root = document.createElement('div'),
    now = { on: false, volume: 100, status: '', tone: '' }, list = { tab: '', rows: [], note: '', noteArg: '', folder: '', query: '' }, favs = [];
  function send(m) { window.slmod.send('slmod|radio|' + m); }
  function W(key) { return (window.__slradioWords || {})[key] || key; }
  function say(text) { var args = [].slice.call(arguments, 1); return text.replace(/\{(\d)\}/g, function (_, i) { return args[i] == null ? '' : args[i]; }); }
  function q(c) { return root.querySelector('.' + c); }
  function el(tag, cls, text) { var e = document.createElement(tag); if (cls) e.className = cls; if (text != null) e.textContent = text; return e; }
  function button(cls, text, click) { var b = el('button', cls, text); b.onclick = click; return b; }

  root.className = 'slradio';
  root.innerHTML = '<div class="lists"></div><div class="find"><input class="query"><button class="search"></button></div>' +
    '<div class="link"><input class="url"><button class="paste"></button><button class="go"></button></div>' +
    '<div class="now"><span class="what"></span> <span class="status"></span> <span class="nowStar"></span><div class="where"></div>' +
    '<button class="stop"></button><button class="next"></button> <span class="volumeWord"></span> <input class="volume" type="range" min="0" max="100"></div>' +
    '<div class="folder"><span class="path"></span> <button class="open"></button><button class="scan"></button></div>' +
    '<div class="note"></div><div class="rows"></div>';
  tabs.appendChild(radioTab);
  records.parentNode.insertBefore(root, records.nextSibling);
  ['popular', 'china', 'chinese', 'favorites', 'music'].forEach(function (tab) {
    var b = button('', '', function () { send('browse|' + tab); }); b.dataset.tab = tab; q('lists').appendChild(b);
  });
  q('search').onclick = function () { send('search|' + E(q('query').value)); };
  q('query').onkeydown = function (e) { if (e.key === 'Enter') q('search').onclick(); };
  q('paste').onclick = function () { send('paste'); };
  q('go').onclick = function () { var link = q('url').value.trim(); if (link) send('url|' + E(link)); };
  q('url').onkeydown = function (e) { if (e.key === 'Enter') q('go').onclick(); };
  q('stop').onclick = function () { send('stop'); };
  q('next').onclick = function () { send('next'); };
  q('volume').oninput = function () { send('volume|' + this.value); };
  q('open').onclick = function () { send('folder'); };
  q('scan').onclick = function () { send('scan'); };
  // While a text field has the keyboard, the game's keys are left alone.
  root.addEventListener('focusin', function (e) { if (e.target.type === 'text') send('focus|1'); });
  root.addEventListener('focusout', function (e) { if (e.target.type === 'text') send('focus|0'); });

  function show(isRadio) {
    root.style.display = isRadio ? '' : 'none'; records.style.display = isRadio ? 'none' : '';
    radioTab.className = isRadio ? 'on' : ''; recordsTab.className = isRadio ? '' : 'on';
    sessionStorage.slradioTab = isRadio ? '1' : '';
    if (isRadio) send('show');
  }
  radioTab.onclick = function () { show(true); };
  recordsTab.addEventListener('click', function () { show(false); });

  function star(id) {
    var isFav = favs.indexOf(id) >= 0;
    var b = button('star', isFav ? '\u2605' : '\u2606', function () { send('fav|' + E(id) + '|' + (isFav ? 0 : 1)); });
    b.title = W(isFav ? 'unstar' : 'star'); return b;
  }

  function draw() {
    var music = list.tab === 'music', rows = q('rows');
    [].forEach.call(q('lists').children, function (b) { b.className = b.dataset.tab === list.tab ? 'on' : ''; });
    if (list.tab === 'search' && document.activeElement !== q('query')) q('query').value = list.query;
    q('note').textContent = list.note ? say(W(list.note), list.noteArg, list.folder) : '';
    q('folder').style.display = music ? '' : 'none';
    q('path').textContent = list.folder;
    rows.textContent = '';
    list.rows.forEach(function (r, i) {
      var row = el('div', 'row'), playing;
      if (music) {
        row.appendChild(button('play', W('play'), function () { send('file|' + i); }));
        row.appendChild(el('span', 'name', r));
        playing = now.kind === 'folder' && now.song === i;
      } else {
        row.appendChild(button('play', W('play'), function () { send('play|' + E(r.id)); }));
        row.appendChild(star(r.id));
        row.appendChild(el('span', 'name', r.name));
        row.appendChild(el('span', 'meta', r.meta));
        playing = now.kind === 'station' && now.id === r.id;
      }
      if (playing && now.on) row.appendChild(el('span', 'tag', W('playingTag')));
      rows.appendChild(row);
    });
    q('what').textContent = now.on ? now.name + (now.title ? ' \u2013 ' + now.title : '') : W('off');
    q('status').textContent = now.status ? say(W(now.status), now.arg) : '';
    q('status').className = 'status ' + now.tone;
    q('nowStar').textContent = '';
    if (now.on && now.kind === 'station') q('nowStar').appendChild(star(now.id));
    q('where').textContent = now.on ? W(now.here ? 'radioHere' : 'elsewhere') : '';
    q('stop').disabled = !now.on;
    q('next').style.display = now.canNext ? '' : 'none';
    if (document.activeElement !== q('volume')) q('volume').value = now.volume;
  }

  function label() {
    radioTab.textContent = W('tabRadio'); recordsTab.textContent = W('tabRecords');
    [].forEach.call(q('lists').children, function (b) { b.textContent = W(b.dataset.tab); });
    q('query').placeholder = W('searchHint'); q('search').textContent = W('search');
    q('url').placeholder = W('linkHint'); q('paste').textContent = W('paste'); q('go').textContent = W('play');
    q('stop').textContent = W('stop'); q('next').textContent = W('next'); q('volumeWord').textContent = W('volume');
    q('open').textContent = W('openFolder'); q('scan').textContent = W('scanAgain');
    draw();
  }

  window.__slradio = {
    label: label,
    now: function (v) { now = v; label(); },
    list: function (v) { list = v; draw(); },
    favorites: function (v) { favs = v; draw(); },
    pasted: function (text) { q('url').value = text; }
  };
  label();
  send('ready');
  show(sessionStorage.slradioTab === '1');
})();
