// The launcher's page: every control posts a Command to LauncherWindow and every message it sends
// back is shown here. Names of the answers keep their C# case (Title, State, Username, ...).
(function () {
  const webview = window.chrome.webview;
  const $ = id => document.getElementById(id);
  const post = (action, extra) => webview.postMessage(Object.assign({ action: action }, extra || {}));
  const text = (id, value) => { $(id).textContent = value == null ? '' : value; };
  const esc = value => String(value == null ? '' : value).replace(/[&<>"']/g, c => '&#' + c.charCodeAt(0) + ';');
  const bytes = n => n >= 1073741824 ? (n / 1073741824).toFixed(2) + ' GB' : n >= 1048576 ? (n / 1048576).toFixed(1) + ' MB' : Math.round((n || 0) / 1024) + ' KB';
  const time = seconds => seconds >= 3600 ? Math.floor(seconds / 3600) + 'h ' + Math.floor(seconds % 3600 / 60) + 'min' : Math.floor(seconds / 60) + 'min ' + Math.floor(seconds % 60) + 's';
  const stateNames = { uninstalled: 'Nenhuma pasta escolhida', idle: 'Pronto para verificar', checking: 'Verificando arquivos', available: 'Atualização disponível',
    downloading: 'Baixando', paused: 'Pausado', ready: 'Pronto para jogar', running: 'Jogo aberto', error: 'Erro' };
  let install = '', requestId = 0, rankingRequest = 0, marketRequest = 0, eventsRequest = '', marketPage = 1, marketPages = 1, pixOrder = null, state = '', keptExcluded = [];

  // Table of rows; the first row's keys are the columns. onRow makes each row clickable.
  function table(rows, onRow) {
    if (!rows || !rows.length) return '<p>Nada encontrado.</p>';
    const keys = Object.keys(rows[0]).filter(k => typeof rows[0][k] !== 'object');
    const body = rows.map((row, i) => '<tr data-row="' + i + '"' + (onRow ? ' class="link"' : '') + '>' + keys.map(k => '<td>' + esc(row[k]) + '</td>').join('') + '</tr>').join('');
    return '<table><tr>' + keys.map(k => '<th>' + esc(k) + '</th>').join('') + '</tr>' + body + '</table>';
  }
  function showTable(id, rows, onRow) {
    $(id).innerHTML = table(rows, onRow);
    if (onRow) $(id).querySelectorAll('tr[data-row]').forEach(tr => tr.onclick = () => onRow(rows[tr.dataset.row]));
  }
  function showEvents(id, feed) {
    const events = (feed && feed.Events) || [];
    $(id).innerHTML = events.length ? '<ul>' + events.map(e => '<li>' + (e.Icon ? '<img src="' + esc(e.Icon) + '" width="20"> ' : '') + '<b>' + esc(e.Name) + '</b> — ' +
      (e.Seconds > 0 ? 'em ' + time(e.Seconds) : 'agora') + '</li>').join('') + '</ul><small>' + esc(feed.Timezone) + '</small>' : '<p>Nenhum evento agendado.</p>';
  }
  function showStatus(value, message, extra) {
    state = value;
    text('status', (stateNames[value] || value) + (message ? ': ' + message : ''));
    $('primary').textContent = value === 'downloading' ? 'Pausar' : value === 'running' ? 'Jogando' : value === 'ready' ? 'Jogar' : value === 'paused' ? 'Continuar' : 'Jogar';
    if (extra && extra.install !== undefined) install = extra.install;
    if (extra) text('installInfo', 'Pasta: ' + (install || '—') + ' • Versão instalada: ' + (extra.installed || '—') + (extra.fileCount != null ? ' • ' + extra.fileCount + ' arquivos' : ''));
  }
  function showProfile(profile) {
    if (!profile) { $('profile').textContent = 'Você não entrou.'; return; }
    $('profile').innerHTML = '<p><b>' + esc(profile.Username) + '</b> (' + esc(profile.Email) + ')</p><p>VIP: ' + esc(profile.Vip || 'nenhum') +
      (profile.VipExpires ? ' até ' + esc(profile.VipExpires) : '') + ' • Carteira: ' + esc(profile.Wallet == null ? '—' : profile.Wallet) + '</p>' +
      '<p>' + (profile.Coins || []).map(c => esc(c.Name) + ': ' + esc(c.Amount)).join(' • ') + '</p>' + table(profile.Characters || []);
  }

  const handlers = {
    config: m => {
      text('title', m.Title || 'MU Velneria'); document.title = m.Title || 'MU Velneria'; text('description', m.Description);
      text('version', 'Launcher ' + m.launcherVersion + (m.localClientMode ? ' • modo de teste local' : '') + (m.accountApiConfigured ? '' : ' • API de conta não configurada'));
      $('links').innerHTML = Object.keys(m.Links || {}).map(k => '<button data-link="' + esc(k) + '">' + esc(k) + '</button>').join('');
    },
    status: m => showStatus(m.state, m.message, m),
    progress: m => {
      showStatus(m.State, '', m);
      $('progress').value = m.Total > 0 ? Math.floor(m.Done * 100 / m.Total) : 0;
      text('progressText', (m.File || '') + ' — ' + bytes(m.Done) + ' de ' + bytes(m.Total) + (m.Speed > 0 ? ' • ' + bytes(m.Speed) + '/s • faltam ' + time(m.Eta) : '') + ' • versão ' + m.Version);
    },
    profile: m => { showProfile(m.profile); text('accountMessage', m.remembered ? 'Sessão restaurada.' : 'Conectado.'); },
    accountError: m => text('accountMessage', m.message),
    accountExpired: m => { showProfile(null); text('accountMessage', m.message); },
    signedOut: () => { showProfile(null); text('accountMessage', 'Você saiu da conta.'); },
    rememberedAccount: m => { $('username').value = m.username; $('password').value = m.password; $('remember').checked = m.remember; },
    recoveryCaptcha: m => { $('captcha').src = m.image; },
    recovered: m => text('recoverMessage', m.message),
    recoveryError: m => text('recoverMessage', m.message),
    walletProfile: m => text('walletProfile', JSON.stringify(m.data, null, 2)),
    pixCreated: m => { pixOrder = m.data.orderId; text('pix', m.data.qrCode); text('walletMessage', 'Pedido ' + pixOrder + ' gerado. Pague pelo app do banco.'); },
    pixStatus: m => text('walletMessage', 'Pedido ' + pixOrder + ': ' + (m.data.paid ? 'pago' : 'aguardando pagamento') + (m.data.status ? ' (' + m.data.status + ')' : '')),
    pixCopied: () => text('walletMessage', 'Código PIX copiado.'),
    walletError: m => text('walletMessage', m.message),
    serverStatus: m => { const s = $('server'); s.textContent = 'Servidor: ' + (m.online == null ? '?' : m.online ? 'online' : 'offline'); s.className = 'pill' + (m.online == null ? '' : m.online ? ' on' : ' off'); s.title = m.checkedAt || ''; },
    news: m => {
      $('news').innerHTML = (m.items || []).map(n => '<li><a href="#" data-news="' + esc(n.key) + '">' + esc(n.title) + '</a> <small>' + esc(n.date) + '</small><br>' + esc(n.summary) + '</li>').join('') || '<li>Sem notícias.</li>';
    },
    newsError: () => { $('news').innerHTML = '<li>Não foi possível carregar as notícias.</li>'; },
    homeRanking: m => showTable('homeRanking', (m.data.rows || []).slice(0, 5)),
    homeRankingError: () => text('homeRanking', 'Ranking indisponível.'),
    homeEvents: m => showEvents('homeEvents', m.data),
    homeEventsError: () => text('homeEvents', 'Agenda indisponível.'),
    events: m => { if (m.requestId === eventsRequest) { eventsRequest = ''; showEvents('eventsList', m.data); } },
    eventsError: m => { if (m.requestId === eventsRequest) { eventsRequest = ''; text('eventsList', 'Não foi possível carregar a agenda.'); } },
    eventNotificationPreferences: m => {
      document.querySelector('[data-tab="events"]').click(); $('alertsForm').classList.remove('hidden');
      keptExcluded = m.excluded.filter(n => !m.names.includes(n));
      $('alertEnabled').checked = m.enabled; $('alertSound').checked = m.sound; $('alertTray').checked = m.keepInTray;
      $('alertNames').innerHTML = m.names.map(n => '<label><input type="checkbox" data-event="' + esc(n) + '"' + (m.excluded.includes(n) ? '' : ' checked') + '> ' + esc(n) + '</label>').join('');
      text('alertsMessage', '');
    },
    eventNotificationsSaved: () => text('alertsMessage', 'Preferências salvas.'),
    eventNotificationsSaveError: m => text('alertsMessage', m.message),
    ranking: m => { if (m.requestId === rankingRequest) showTable('rankingTable', m.data.rows, row => post('rankingProfile', { key: row.name })); },
    rankingError: m => { if (m.requestId === rankingRequest) text('rankingTable', m.message); },
    market: m => { if (m.requestId === marketRequest) { marketPages = m.data.pages || 1; showTable('marketTable', m.data.items, item => post('openMarketItem', { key: String(item.id) })); } },
    marketError: m => { if (m.requestId === marketRequest) text('marketTable', m.message); },
    clientOptions: m => {
      const names = { GraphicsEnabled: ['0', '1'], Bloom: ['0', '1'], Antialiasing: ['0', '2', '4', '8', '16'], Anisotropy: ['0', '2', '4', '8', '16'], SSAO: ['0', '1'], DOF: ['0', '1'], SkyBox: ['0', '1'], DayNight: ['0', '1'],
        PerformancePreset: ['performance', 'balanced', 'quality'] };
      $('clientOptions').innerHTML = Object.keys(names).map(k => '<label>' + k + ' <select data-option="' + k + '">' +
        (m.values[k] == null || !names[k].includes(m.values[k]) ? '<option selected>' + esc(m.values[k] == null ? '—' : m.values[k]) + '</option>' : '') +
        names[k].map(v => '<option' + (m.values[k] === v ? ' selected' : '') + '>' + v + '</option>').join('') + '</select></label>').join('');
      text('clientMessage', m.message);
    },
    clientOptionsError: m => text('clientMessage', m.message),
    windowsStartup: m => { $('startup').checked = m.enabled; text('startupMessage', m.message || (m.enabled && !m.registered ? 'Preferência salva, mas o registro do Windows não confere.' : '')); },
    compatibility: m => text('compatibility', JSON.stringify(m.data, null, 2)),
  };
  webview.addEventListener('message', e => { const handler = handlers[e.data.type]; if (handler) handler(e.data); });

  // Buttons with data-action post that action; tabs switch sections; links open configured pages.
  document.addEventListener('click', e => {
    const target = e.target.closest('[data-action],[data-tab],[data-link],[data-news]');
    if (!target) return;
    if (target.dataset.action) post(target.dataset.action);
    else if (target.dataset.link) post('link', { key: target.dataset.link });
    else if (target.dataset.news) { e.preventDefault(); post('openNews', { key: target.dataset.news }); }
    else {
      document.querySelectorAll('[data-tab],.tab').forEach(x => x.classList.remove('active'));
      target.classList.add('active'); $(target.dataset.tab).classList.add('active');
      if (target.dataset.tab === 'events') loadEvents();
      if (target.dataset.tab === 'ranking' && !rankingRequest) loadRanking();
      if (target.dataset.tab === 'market' && !marketRequest) loadMarket();
      if (target.dataset.tab === 'settings') post('clientOptions');
    }
  });
  document.querySelectorAll('.edge').forEach(edge => edge.addEventListener('mousedown', () => post('resize', { key: edge.dataset.edge })));
  document.querySelector('header').addEventListener('dblclick', e => { if (!e.target.closest('button')) post('maximize'); });
  document.querySelector('[data-action="forgetRememberedAccount"]').addEventListener('click', () => { $('password').value = ''; $('remember').checked = false; });
  document.addEventListener('change', e => {
    if (e.target.dataset.option) post('saveClientOption', { option: e.target.dataset.option, value: e.target.value });
    if (e.target.id === 'startup') post('setWindowsStartup', { key: String(e.target.checked) });
  });
  const submit = (id, action) => $(id).addEventListener('submit', e => { e.preventDefault(); action(); });
  submit('loginForm', () => { text('accountMessage', 'Entrando…'); post('login', { username: $('username').value, password: $('password').value, remember: $('remember').checked }); });
  submit('recoverForm', () => post('recover', { username: $('recoverUser').value, email: $('recoverEmail').value, captcha: $('captchaText').value }));
  submit('pixForm', () => post('pixCreate', { amount: $('pixAmount').value, cpf: $('pixCpf').value, birthdate: $('pixBirthdate').value, phone: $('pixPhone').value, acceptBilling: $('pixAccept').checked,
    intent: crypto.randomUUID ? crypto.randomUUID() : '10000000-1000-4000-8000-100000000000'.replace(/[018]/g, c => (c ^ crypto.getRandomValues(new Uint8Array(1))[0] & 15 >> c / 4).toString(16)) }));
  $('pixCheck').onclick = () => { if (pixOrder != null) post('pixStatus', { key: String(pixOrder) }); else text('walletMessage', 'Gere um PIX primeiro.'); };
  submit('alertsForm', () => post('saveEventNotifications', { key: JSON.stringify({ Enabled: $('alertEnabled').checked, Sound: $('alertSound').checked, KeepInTray: $('alertTray').checked,
    Excluded: keptExcluded.concat(Array.from(document.querySelectorAll('[data-event]')).filter(x => !x.checked).map(x => x.dataset.event)) }) }));
  // While a load is pending the page keeps waiting for its answer rather than starting another.
  function loadEvents() { if (eventsRequest) return; eventsRequest = String(++requestId); text('eventsList', 'Carregando…'); post('events', { key: eventsRequest }); }
  $('eventsLoad').onclick = loadEvents;
  function loadRanking() { rankingRequest = ++requestId; text('rankingTable', 'Carregando…'); post('ranking', { rankingType: $('rankingType').value, period: $('rankingPeriod').value, requestId: rankingRequest }); }
  submit('rankingForm', loadRanking);
  function loadMarket() {
    marketRequest = ++requestId; text('marketPage', marketPage); text('marketTable', 'Carregando…');
    post('market', { page: marketPage, query: $('marketQuery').value, category: $('marketCategory').value, sort: $('marketSort').value, requestId: marketRequest });
  }
  submit('marketForm', () => { marketPage = 1; loadMarket(); });
  $('marketPrev').onclick = () => { if (marketPage > 1) { marketPage--; loadMarket(); } };
  $('marketNext').onclick = () => { if (marketPage < marketPages) { marketPage++; loadMarket(); } };
  post('init');
})();
