// Stand-in for the runtime's HTML5 runner: runs the compiled game (g_GameStatements) and writes its debug lines into #yyDebugDiv.
(function () {
    var div = document.createElement('div');
    div.id = 'yyDebugDiv';
    document.body.appendChild(div);
    var next = 0;
    function step() {
        var statement = g_GameStatements[next++];
        if (!statement || statement[0] === 'exit') return;
        var line = document.createElement('p');
        line.textContent = statement[1];
        div.appendChild(line);
        setTimeout(step, 20);
    }
    step();
})();
