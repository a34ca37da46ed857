// More Rewards on the game's rewards screen: Lock and Ban buttons and a life label on each card,
// the interest terms, and the Shop, Bans and Settings lists. It draws only what the plug-in sends
// (setup, shop, bans, settings, toast) and posts the player's clicks back; take() tells the plug-in
// what the page needs.
(function () {
  const post = message => window.slmodPost('slmod|morerewards|' + message);
  let setup = null;
  let drawnFor = -1;
  const notes = [];
  const say = (en, zh) => setup && setup.lang === 'zh' ? zh : en;

  function el(tag, className, text) {
    const node = document.createElement(tag);
    node.className = className;
    if (text !== undefined) node.textContent = text;
    return node;
  }

  function button(text, className, onClick) {
    const node = el('button', 'mr ' + className, text);
    node.addEventListener('click', onClick);
    return node;
  }

  function lifeText(seconds) {
    if (seconds === undefined) return say('Permanent', '永久');
    if (seconds <= 0) return say('One-time', '一次性');
    const days = Math.max(1, Math.round(seconds / 86400));
    return say(days + ' DAYS', '持续' + days + '天');
  }

  function decorate() {
    document.querySelectorAll('#rewards .mr-card, #rewards .mr-tools').forEach(node => node.remove());
    drawnFor = window.__game.version;
    for (const card of document.querySelectorAll('#cards .card')) {
      const id = +card.dataset.id, slot = +card.dataset.slot;
      const bar = el('div', 'mr mr-card');
      const locked = setup.gamePin === id || setup.extras.includes(id);
      bar.append(button(locked ? say('Unlock', '解锁') : say('Lock', '锁定'), 'mr-lock', () => post('pin|' + id + '|' + slot)));
      if (setup.ban) bar.append(button(say('Ban (' + setup.banCost + ')', '禁用（' + setup.banCost + '）'), 'mr-ban', () => post('ban|' + id + '|' + slot)));
      if (setup.labels) bar.append(el('div', 'mr-life', lifeText(setup.life[id])));
      card.append(bar);
    }
    const tools = el('div', 'mr mr-tools');
    const rate = Math.round(setup.rate * 1000) / 10;
    tools.append(el('span', 'mr-interest', say('Interest ' + rate + '%, up to ' + setup.cap + ' a day', '回息 ' + rate + '%，每天最多 ' + setup.cap)));
    if (setup.shop) tools.append(button(say('Shop', '商店'), 'mr-shop', () => post('shop')));
    tools.append(button(say('Bans', '禁用列表'), 'mr-bans', () => post('bans')));
    tools.append(button(say('Settings', '设置'), 'mr-settings', () => post('settings')));
    if (setup.cashOut > 0) tools.append(button(say('Cash out', '兑换现金'), 'mr-cashout', () => post('cashout')));
    document.getElementById('rewards').append(tools);
  }

  function list(title) {
    document.getElementById('mr-list')?.remove();
    const box = el('div', 'mr');
    box.id = 'mr-list';
    box.append(el('h3', 'mr-title', title), button(say('Close', '关闭'), 'mr-close', () => box.remove()));
    document.getElementById('rewards').append(box);
    return box;
  }

  function field(row) {
    let input;
    if (row.kind === 'bool') {
      input = el('input', 'mr-value');
      input.type = 'checkbox';
      input.checked = row.value === 'true';
      input.addEventListener('change', () => post('set|' + row.key + '|' + input.checked));
      return input;
    }
    if (row.kind === 'choice') {
      input = el('select', 'mr-value');
      for (const option of row.options) input.append(Object.assign(el('option', '', option), { value: option }));
    } else {
      input = el('input', 'mr-value');
      input.type = 'number';
      input.min = row.min;
      input.max = row.max;
      input.addEventListener('focus', () => post('focus|1'));
      input.addEventListener('blur', () => post('focus|0'));
    }
    input.value = row.value;
    input.addEventListener('change', () => post('set|' + row.key + '|' + input.value));
    return input;
  }

  window.__slmorerewards = {
    take() {
      const lines = notes.splice(0);
      if (!setup || drawnFor !== window.__game.version) lines.push('needs setup');
      return lines.join('\n') || 'ok';
    },
    setup(data) {
      setup = data;
      decorate();
    },
    shop(data) {
      setup = setup || { lang: data.lang };
      const box = list(say('Shop', '商店') + ' · ' + say(data.points + ' points', data.points + ' 生存点'));
      box.append(el('div', 'mr-left', data.left === null ? say('No limit today', '今日不限次数') : say(data.left + ' buys left today', '今日还可购买 ' + data.left + ' 次')));
      for (const row of data.rows) {
        const line = el('div', 'mr-row' + (row.why ? ' mr-unavailable' : ''));
        if (row.why) line.style.opacity = '0.5';
        line.dataset.id = row.id;
        line.append(el('span', 'mr-name', row.name), el('span', 'mr-price', ' ' + row.price + ' '));
        if (row.why) line.append(el('span', 'mr-why', row.why));
        else line.append(button(say('Buy', '购买'), 'mr-buy', () => post('shopbuy|' + row.id)));
        box.append(line);
      }
    },
    bans(data) {
      setup = setup || { lang: data.lang };
      const box = list(say('Bans', '禁用列表'));
      if (data.rows.length === 0) box.append(el('div', 'mr-empty', say('Nothing is banned', '没有禁用')));
      for (const row of data.rows) {
        const line = el('div', 'mr-row');
        line.dataset.id = row.id;
        line.append(el('span', 'mr-name', row.names.join(', ')), el('span', 'mr-refund', ' +' + row.refund + ' '));
        line.append(button(say('Unban', '解除禁用'), 'mr-unban', () => post('unban|' + row.id)));
        box.append(line);
      }
    },
    settings(data) {
      setup = setup || { lang: data.lang };
      const box = list(say('Settings', '设置'));
      for (const row of data.rows.filter(row => row.shown)) {
        const line = el('div', 'mr-row');
        line.dataset.key = row.key;
        line.title = row.desc;
        line.append(el('span', 'mr-name', row.section + ' · ' + row.name + ' '), field(row));
        box.append(line);
      }
    },
    toast(text) {
      const toast = el('div', 'mr mr-toast', text);
      document.body.append(toast);
      setTimeout(() => toast.remove(), 4000);
    },
    off() {
      document.querySelectorAll('.mr').forEach(node => node.remove());
      delete window.__slmorerewards;
    },
  };
})();
