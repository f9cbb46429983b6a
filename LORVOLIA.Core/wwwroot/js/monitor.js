// Web page monitor: connects to the management WebSocket as an observer, sends the Hello and shows
// each status the service pushes.
(function () {
  const connection = document.getElementById('connection');
  const service = document.getElementById('service');
  const groups = document.getElementById('groups');

  function text(value) {
    return value === undefined || value === null ? '' : String(value);
  }

  function cell(row, value) {
    const td = document.createElement('td');
    td.textContent = text(value);
    row.appendChild(td);
  }

  function show(status) {
    service.textContent = 'Service ' + text(status.version) + ', management clients: ' + text(status.managementClients);
    groups.replaceChildren();
    for (const group of status.groups || []) {
      const title = document.createElement('h2');
      title.textContent = text(group.name || group.id) + ' ';
      const state = document.createElement('span');
      state.className = group.isRunning ? 'running' : 'stopped';
      state.textContent = group.isRunning ? 'running' : 'stopped';
      title.appendChild(state);
      groups.appendChild(title);

      const table = document.createElement('table');
      const head = table.insertRow();
      for (const name of ['Radio', 'State', 'Frequency (Hz)', 'Mode']) {
        const th = document.createElement('th');
        th.textContent = name;
        head.appendChild(th);
      }
      for (const radio of group.radios || []) {
        const row = table.insertRow();
        cell(row, radio.radioName || radio.radioId);
        cell(row, radio.connectionState);
        cell(row, radio.frequency);
        cell(row, radio.mode);
      }
      groups.appendChild(table);
    }
  }

  function connect() {
    const socket = new WebSocket((location.protocol === 'https:' ? 'wss://' : 'ws://') + location.host + '/');
    socket.onopen = function () {
      connection.textContent = 'Connected';
      socket.send(JSON.stringify({
        type: 'hello', client: 'web-monitor', clientVersion: '1.0', protocolVersion: '1.0.0', noRegister: true
      }));
    };
    socket.onmessage = function (event) {
      const message = JSON.parse(event.data);
      if (message.type === 'status' && message.status) show(message.status);
      else if (message.type === 'error') connection.textContent = 'Refused: ' + text(message.message || message.code);
    };
    socket.onclose = function () {
      connection.textContent = 'Disconnected; retrying…';
      setTimeout(connect, 3000);
    };
  }

  connect();
})();
