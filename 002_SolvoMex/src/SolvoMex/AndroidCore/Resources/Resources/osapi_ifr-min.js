window.osapi=window.osapi||{};
