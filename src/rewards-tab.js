// More Rewards' tab in the mod panel: the game's rewards, the built-in rewards, the rewards file's
// problems, and the rewards file itself in the toolkit's code editor with a Save button. It draws
// what the plug-in sends (data, builtIn, saved) and posts load and save.
(function () {
  const post = verb => window.slmodPost('slmod|morerewards|rewards|' + verb);
  const editor = window.ExiledToolkit.editor;
  const text = name => typeof name === 'string' ? name : name ? name.en || name.zh || '' : '';

  document.getElementById('mr-rewards-tab')?.remove();
  const root = document.createElement('div');
  root.id = 'mr-rewards-tab';
  root.innerHTML = '<h3>More Rewards</h3><ul id="mr-problems"></ul><h4>Game rewards</h4><div id="mr-game"></div>' +
    '<h4>Built-in rewards</h4><div id="mr-builtin"></div><h4>Rewards file</h4><div id="mr-file"></div>' +
    '<button id="mr-save">Save</button> <span id="mr-saved"></span>';
  document.getElementById('modtabs').appendChild(root);
  const part = id => root.querySelector('#' + id);
  const code = editor.code(part('mr-file'), '');
  part('mr-save').addEventListener('click', () => post('save|' + code.value));

  function builtIn(data) {
    part('mr-builtin').innerHTML = '';
    const rewards = data.builtIn ? data.builtIn.rewards : [];
    editor.table(part('mr-builtin'), ['id', 'name', 'cost', 'gives', ''], rewards.map(reward => [
      reward.id, text(reward.name), reward.cost ?? '', (reward.gives || [reward.give]).filter(give => give).map(give => give.effect).join(', '),
      data.extraIds.includes(reward.id) ? 'extra' : 'wind']));
  }

  window.__slmrRewards = {
    data(data) {
      part('mr-problems').innerHTML = '';
      for (const problem of data.problems) part('mr-problems').appendChild(document.createElement('li')).textContent = problem;
      part('mr-game').innerHTML = '';
      editor.table(part('mr-game'), ['id', 'name', '名称', 'levels (cost)', 'pools'], data.game.map(reward => [
        reward.id, reward.levels[0].name.en, reward.levels[0].name.zh,
        reward.levels.map(level => level.id + ' (' + level.cost + ')').join(', '),
        Object.entries(reward.levels[0].pools).map(([pool, weight]) => pool + ': ' + weight).join(', ')]));
      builtIn(data);
      code.value = data.file === null ? '' : JSON.stringify(data.file, null, 2);
    },
    builtIn,
    saved(isSaved, message) {
      part('mr-saved').textContent = message;
      part('mr-saved').className = isSaved ? 'mr-ok' : 'mr-refused';
    },
  };
  post('load');
})();
