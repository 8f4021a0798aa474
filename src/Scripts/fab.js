// The site's one script: grids that read the [DataSourceRequest] endpoints, and posts to actions.
var fab = (function () {
    function encode(data) {
        var parts = [];
        for (var key in data) {
            if (data[key] !== undefined && data[key] !== null) {
                parts.push(encodeURIComponent(key) + "=" + encodeURIComponent(data[key]));
            }
        }
        return parts.join("&");
    }

    function send(method, url, body, type, done) {
        var xhr = new XMLHttpRequest();
        xhr.open(method, url);
        xhr.setRequestHeader("X-Requested-With", "XMLHttpRequest");
        if (type) xhr.setRequestHeader("Content-Type", type);
        xhr.onload = function () { if (done) done(xhr.responseText, xhr.status); };
        xhr.send(body);
    }

    // Posts the fields of data form-encoded; done(responseText, status) runs when the answer comes.
    function post(url, data, done) {
        send("POST", url, encode(data || {}), "application/x-www-form-urlencoded", done);
    }

    // Gets url?data and hands the parsed JSON answer to done (null for an empty answer, as MVC sends Json(null)).
    function get(url, data, done) {
        send("GET", url + "?" + encode(data || {}), null, null, function (text, status) {
            if (status === 200) done(text ? JSON.parse(text) : null);
        });
    }

    // Posts a form with its files, and the fields of extra if given.
    function upload(url, form, done, extra) {
        var data = new FormData(form);
        for (var key in extra || {}) data.append(key, extra[key]);
        send("POST", url, data, null, done);
    }

    // The fields of a grid row as a form posts them: nested objects as "Parent.Child", dates and
    // empty values left out.
    function fields(row, prefix) {
        var data = {};
        for (var key in row) {
            var value = row[key];
            if (value === null || value === undefined || /^\/Date\(/.test(value)) continue;
            if (typeof value === "object") {
                var inner = fields(value, (prefix || "") + key + ".");
                for (var name in inner) data[name] = inner[name];
            } else {
                data[(prefix || "") + key] = value;
            }
        }
        return data;
    }

    // A field of a row, or of an object in it ("LotStatusOption.LotStatusOption").
    function value(row, field) {
        return field.split(".").reduce(function (item, name) { return item === null || item === undefined ? item : item[name]; }, row);
    }

    // MVC writes dates as "/Date(ms)/".
    function format(value) {
        if (value === null || value === undefined) return "";
        var date = /^\/Date\((-?\d+)\)\/$/.exec(value);
        // .NET's DateTime.MinValue stands for no date.
        if (date) return parseInt(date[1], 10) < -2208988800000 ? "" : new Date(parseInt(date[1], 10)).toLocaleDateString();
        return String(value);
    }

    var controllers = { ECN: "ECN", EECN: "ECN", TECNCancelledExpired: "ECN" };

    // The page of a document, from its DocumentType name and number.
    function documentUrl(documentType, issueID) {
        return "/" + (controllers[documentType] || documentType) + "/Edit?issueID=" + issueID;
    }

    // The columns of a document list (IssuesViewModel rows), the number linking to the document.
    var documentColumns = [
        { field: "IssueID", title: "Number", link: function (row) { return documentUrl(row.DocumentType, row.IssueID); } },
        { field: "DocumentType", title: "Type" },
        { field: "Title" },
        { field: "Originator" },
        { field: "IssueDate", title: "Created" },
        { field: "SubmitedDate", title: "Submitted" },
        { field: "CloseDate", title: "Closed" },
        { field: "Status" },
        { field: "PendingApprovers", title: "Pending approvers" }
    ];

    // A row button that posts the named fields of the row to url (a grid's destroy action), then
    // reloads the grid.
    function deleteAction(url, fields) {
        return {
            text: "Delete",
            run: function (row, grid) {
                if (!confirm("Delete this document?")) return;
                var data = {};
                fields.forEach(function (field) { data[field] = row[field]; });
                post(url, data, function (answer, status) {
                    if (status !== 200) alert("Not deleted: " + answer);
                    grid.reload();
                });
            }
        };
    }

    // Fills the element with a table of the rows that url gives, a page at a time.
    // options: columns [{field, title, link(row), text(row)}], data (extra fields posted), pageSize,
    // actions [{text, run(row, grid), show(row) (optional: false hides the button on that row)}], filter (true: a text box that hides rows not containing it).
    function grid(element, url, options) {
        var state = { page: 1, sort: "", rows: [], total: 0, filter: "" };
        var pageSize = options.pageSize || 20;
        var self = {
            reload: load,
            setFilter: function (text) { state.filter = text || ""; render(); },
            getFilter: function () { return state.filter; }
        };

        function load() {
            var data = { page: state.page, pageSize: pageSize, sort: state.sort };
            for (var key in options.data || {}) data[key] = options.data[key];
            post(url, data, function (text, status) {
                if (status !== 200) { element.innerHTML = "<p class='error'>Could not load: " + status + "</p>"; return; }
                var result = JSON.parse(text);
                state.rows = result.Data || [];
                state.total = result.Total || 0;
                render();
            });
        }

        function cell(tag, content) {
            var node = document.createElement(tag);
            if (content instanceof Node) node.appendChild(content); else node.textContent = content;
            return node;
        }

        function render() {
            var table = document.createElement("table");
            var head = document.createElement("tr");
            options.columns.forEach(function (column) {
                var th = cell("th", column.title || column.field);
                th.onclick = function () {
                    state.sort = column.field + (state.sort === column.field + "-asc" ? "-desc" : "-asc");
                    load();
                };
                head.appendChild(th);
            });
            if (options.actions) head.appendChild(cell("th", ""));
            table.appendChild(head);

            state.rows.forEach(function (row) {
                var tr = document.createElement("tr");
                options.columns.forEach(function (column) {
                    var text = column.text ? column.text(row) : format(value(row, column.field));
                    if (column.link) {
                        var a = document.createElement("a");
                        a.href = column.link(row);
                        a.textContent = text;
                        tr.appendChild(cell("td", a));
                    } else {
                        tr.appendChild(cell("td", text));
                    }
                });
                if (options.actions) {
                    var td = document.createElement("td");
                    options.actions.forEach(function (action) {
                        if (action.show && !action.show(row)) return;
                        var button = document.createElement("button");
                        button.textContent = action.text;
                        button.onclick = function () { action.run(row, self); };
                        td.appendChild(button);
                    });
                    tr.appendChild(td);
                }
                if (state.filter && tr.textContent.toLowerCase().indexOf(state.filter.toLowerCase()) < 0) return;
                table.appendChild(tr);
            });

            var pages = Math.max(1, Math.ceil(state.total / pageSize));
            var pager = document.createElement("p");
            var previous = cell("button", "<");
            previous.disabled = state.page <= 1;
            previous.onclick = function () { state.page--; load(); };
            var next = cell("button", ">");
            next.disabled = state.page >= pages;
            next.onclick = function () { state.page++; load(); };
            pager.appendChild(previous);
            pager.appendChild(cell("span", " Page " + state.page + " of " + pages + " (" + state.total + " items) "));
            pager.appendChild(next);

            element.innerHTML = "";
            element.appendChild(table);
            element.appendChild(pager);
        }

        load();
        return self;
    }

    // A text box that filters the grid; its text is saved to and loaded from the session.
    function savedFilter(input, grid, saveUrl, loadUrl) {
        get(loadUrl, {}, function (saved) {
            if (saved) { input.value = JSON.parse(saved).text; grid.setFilter(input.value); }
        });
        input.onchange = function () {
            grid.setFilter(input.value);
            post(saveUrl, { data: JSON.stringify({ text: input.value }) });
        };
    }

    // Fills #foundLots with a check box for each SPN lot (searchText by searchBy) that url finds.
    function searchLots(url) {
        get(url, { searchText: document.getElementById("searchText").value, searchBy: document.getElementById("searchBy").value }, function (found) {
            var span = document.getElementById("foundLots");
            span.innerHTML = "";
            found.forEach(function (lot) {
                var label = document.createElement("label");
                var box = document.createElement("input");
                box.type = "checkbox";
                box.value = lot.split("/")[0];
                label.appendChild(box);
                label.appendChild(document.createTextNode(lot + " "));
                span.appendChild(label);
            });
        });
    }

    // The lot numbers checked in #foundLots.
    function checkedLots() {
        return Array.prototype.map.call(document.querySelectorAll("#foundLots input:checked"), function (box) { return box.value; });
    }

    // Adds an option per user that url gives (rows with UserID and FullName) to each select of these ids.
    function fillUsers(url, ids) {
        get(url, {}, function (users) {
            ids.forEach(function (id) {
                var select = document.getElementById(id);
                if (select) users.forEach(function (user) { select.appendChild(new Option(user.FullName, user.UserID)); });
            });
        });
    }

    // "/Date(ms)/" as a date input's value (yyyy-MM-dd).
    function dateValue(value) {
        var ms = /^\/Date\((-?\d+)\)\/$/.exec(value || "");
        if (!ms || parseInt(ms[1], 10) < -2208988800000) return "";
        var date = new Date(parseInt(ms[1], 10));
        return date.getFullYear() + "-" + ("0" + (date.getMonth() + 1)).slice(-2) + "-" + ("0" + date.getDate()).slice(-2);
    }

    // Sets the named fields of the form with this id: a check box checked when its value is true,
    // a date field from "/Date(ms)/", a select given an option for a value it lacks.
    function fill(id, values) {
        var form = document.getElementById(id);
        for (var name in values) {
            var field = form.elements[name], text = values[name] === null || values[name] === undefined ? "" : String(values[name]);
            if (field.type === "checkbox") { field.checked = values[name] === true; continue; }
            if (field.type === "date") text = dateValue(text);
            if (field.tagName === "SELECT" && !Array.prototype.some.call(field.options, function (o) { return o.value === text; })) field.appendChild(new Option(text, text));
            field.value = text;
        }
    }

    return {
        post: post, get: get, upload: upload, fields: fields, grid: grid, format: format, documentUrl: documentUrl,
        documentColumns: documentColumns, deleteAction: deleteAction, savedFilter: savedFilter, searchLots: searchLots,
        checkedLots: checkedLots, fillUsers: fillUsers, dateValue: dateValue, fill: fill
    };
})();
