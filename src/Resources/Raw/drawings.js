// Horizontal lines drawn by the user. "Line" arms the tool, the next tap on the chart puts a
// line at that price; "Clear" removes them all. Every change is handed to the app:
// window.__pendingDraw holds the JSON and a navigation to app://drawsave tells the app to save it.
// Saved shape: [{ "type": "hline", "price": 1.0845 }].
window.Drawings = (function () {
  var series, items = [], lines = [], armed = false;
  var button = document.getElementById('drawLine');

  function add(price) {
    items.push({ type: 'hline', price: price });
    lines.push(series.createPriceLine({ price: price, color: '#F5B94A', lineWidth: 1, lineStyle: 2, axisLabelVisible: true }));
  }

  function save() {
    window.__pendingDraw = JSON.stringify(items);
    location.href = 'app://drawsave';
  }

  return {
    init: function (chart, candles, saved) {
      series = candles;
      (saved || []).forEach(function (d) { if (d.type === 'hline') add(d.price); });
      button.onclick = function () { armed = !armed; button.className = armed ? 'on' : ''; };
      document.getElementById('clearLines').onclick = function () {
        lines.forEach(function (l) { series.removePriceLine(l); });
        items = []; lines = [];
        save();
      };
      chart.subscribeClick(function (p) {
        if (!armed || !p.point) return;
        var price = series.coordinateToPrice(p.point.y);
        if (price === null) return;
        add(price);
        armed = false; button.className = '';
        save();
      });
    },
    items: function () { return items; },
  };
})();
