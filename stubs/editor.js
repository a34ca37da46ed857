// Stand-in for the toolkit's editor script: a plain table and a code editor that mod tabs build
// their pages from.
window.ExiledToolkit = window.ExiledToolkit || {};
window.ExiledToolkit.editor = {
  // A table with the given headers and one row per array of cell texts.
  table(parent, headers, rows) {
    const table = document.createElement('table');
    table.className = 'tk-table';
    const head = table.createTHead().insertRow();
    for (const header of headers) head.appendChild(document.createElement('th')).textContent = header;
    const body = table.createTBody();
    for (const row of rows) {
      const line = body.insertRow();
      for (const cell of row) line.insertCell().textContent = cell;
    }
    parent.appendChild(table);
    return table;
  },
  // A code editor holding the text; its value is what the user wrote.
  code(parent, text) {
    const area = document.createElement('textarea');
    area.className = 'tk-code';
    area.spellcheck = false;
    area.rows = 16;
    area.cols = 90;
    area.value = text;
    parent.appendChild(area);
    return area;
  },
};
